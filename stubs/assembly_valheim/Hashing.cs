// Stand-in for the game's StringExtensionMethods and ZDOVars: a deterministic string hash and the ZDO key hashes.
public static class StringExtensionMethods
{
    /// <summary>Deterministic 32-bit hash of a string (the same on every run and process).</summary>
    public static int GetStableHashCode(this string str)
    {
        // A null string hashes to 0 in this stub, where the game's version reads the string's
        // length and throws; every hash is also recorded in s_names, which the game does not have.
        if (str == null) return 0;
        int hash = Hash(str);
        s_names.TryAdd(hash, str);
        return hash;
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> s_names = new System.Collections.Concurrent.ConcurrentDictionary<int, string>();

    /// <summary>Stand-in only: the string that was hashed to this value (null if none was seen), for printing ZDO keys.</summary>
    public static string NameOfHash(int hash) => s_names.TryGetValue(hash, out var name) ? name : null;

    private static int Hash(string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + (hash2 * 1566083941);
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tamedNameAuthor = "TamedNameAuthor".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_despawnInDay = "DespawnInDay".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
}
