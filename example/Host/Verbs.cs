// The host's session: starts the game (the game stand-in's own start), loads the plug-ins through the
// BepInEx Chainloader, raises Jotunn's events when the game's prefabs are there, and turns one verb a
// line into the game's own call. It holds no mod logic: every verb is what the game or the player does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TameMate.Host
{
    /// <summary>
    /// One session per process. Start builds it and calls Boot once, and after that Run takes one
    /// text line at a time and returns what that line printed. All verbs share the player, the id
    /// table and the tee, which captures console output.
    /// </summary>
    public sealed class HostSession
    {
        // The plug-in assemblies loaded by default: the three TameMate parts next to the host.
        public static readonly string[] DefaultPluginFiles = { "TameMate.SoldaVia.dll", "TameMate.dll", "TameMate.Lineages.dll" };

        /// <summary>
        /// Set by Start before Boot runs, so Current already returns the session while the game and
        /// the plug-ins start.
        /// </summary>
        private static HostSession s_current;
        /// <summary>
        /// Maps ids to objects, ignoring case, so "p" and "P" both name the player. It holds the
        /// fixed ids P and Raven, the numbers given by spawn and drop, and the aliases given with
        /// "as". Entries are never removed, so an id can outlive its object.
        /// </summary>
        private readonly Dictionary<string, GameObject> m_ids = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared by spawn and drop and counting up from 1. A spawn given an alias takes no number.
        /// </summary>
        private int m_nextId = 1;
        /// <summary>
        /// Receives everything written to Console.Out once Capture has run. Run and Boot take their
        /// output as the text after a mark.
        /// </summary>
        private readonly TeeWriter m_tee;

        /// <summary>
        /// Assigned near the end of Boot. Every verb relies on it, and Find needs it to measure
        /// distances.
        /// </summary>
        public Player Player { get; private set; }
        public List<PluginInfo> Plugins { get; } = new List<PluginInfo>();
        public string ConfigDir { get; private set; }
        /// <summary>Everything printed while the game and the plug-ins started.</summary>
        public string StartLog { get; private set; } = string.Empty;
        /// <summary>Everything printed since the session started.</summary>
        public string Transcript => m_tee.Text;
        /// <summary>
        /// Only the quit and exit verbs set it. Run does not stop anything itself; the caller has
        /// to read this flag.
        /// </summary>
        public bool Quit { get; private set; }

        /// <summary>
        /// Private, so a session can only be created by Start.
        /// </summary>
        private HostSession(TextWriter output) { m_tee = new TeeWriter(output); }

        /// <summary>The session of this process (the game world is one per process), or null.</summary>
        public static HostSession Current => s_current;

        /// <summary>Starts the game and the plug-ins once per process; later calls return the running session.
        /// pluginsDir: a folder whose assemblies are loaded as plug-ins (default: the TameMate assemblies
        /// next to the host). configDir: BepInEx's config folder (default: a fresh folder under the temp folder).
        /// language: the game's language setting (the mod's "Auto" language follows it).</summary>
        public static HostSession Start(string pluginsDir = null, string configDir = null, TextWriter output = null, string language = "Spanish")
        {
            // A later call ignores all of its arguments, so a different folder, output or language
            // has no effect once a session exists.
            if (s_current != null) return s_current;
            // A null output means the console writer as it is at this moment; the tee then writes
            // through to it.
            HostSession s = new HostSession(output ?? System.Console.Out);
            s_current = s;
            s.Boot(pluginsDir, configDir, language);
            return s;
        }

        /// <summary>
        /// The order matters. Output is captured first, then the loop, the language and the prefabs
        /// are set up. Jotunn loads before the mods, then the world is created, then Jotunn's
        /// prefab event is raised, then the player spawns.
        /// </summary>
        private void Boot(string pluginsDir, string configDir, string language)
        {
            // Output is routed through the tee before anything prints, so StartLog holds the whole
            // start.
            Capture();
            int mark = m_tee.Length;
            // With no folder given, a new folder is made under the temp folder, named from the
            // clock plus six hex characters of a GUID. Two starts within the same second therefore
            // still get separate configs.
            ConfigDir = configDir ?? Path.Combine(Path.GetTempPath(), "TameMateHost", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6), "config");
            Directory.CreateDirectory(ConfigDir);

            // The game's loop thread, and its prefabs (assets), before BepInEx starts the plug-ins.
            PlayerLoop.Install();
            // Set before any plug-in is loaded, so the plug-ins see this language from their first
            // moment.
            Localization.instance.SetupLanguage(language);
            GameStart.LoadPrefabs();

            // The same object is passed to every LoadPlugins call. DontDestroyOnLoad keeps it when
            // StartWorld builds the scene.
            GameObject manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            // Jotunn is itself a plug-in that the mods depend on; then the plug-ins folder.
            Plugins.AddRange(Chainloader.LoadPlugins(new[] { typeof(Jotunn.Main).Assembly }, ConfigDir, manager));
            // With no folder, the three default files are loaded from the host's base directory in
            // their listed order. Assembly.LoadFrom throws for a missing file, and nothing in Boot
            // catches that, so Start fails.
            if (pluginsDir != null)
                Plugins.AddRange(Chainloader.LoadPlugins(pluginsDir, ConfigDir, manager));
            else
                Plugins.AddRange(Chainloader.LoadPlugins(DefaultPluginFiles.Select(f => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, f))).ToList(), ConfigDir, manager));
            // Runs one frame after the plug-ins load and before the world exists.
            PlayerLoop.Tick();

            // The world: the scene, then Jotunn's "the game's prefabs are there", then the player.
            GameStart.StartWorld();
            // Raised only after StartWorld and before the player spawns, so handlers find the
            // game's prefabs but no player yet.
            PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
            Player = GameStart.SpawnPlayer();
            // Fixed ids: P is the player, and Raven is the object GameStart keeps as Raven.
            m_ids["P"] = Player.gameObject;
            m_ids["Raven"] = GameStart.Raven.gameObject;
            PlayerLoop.Tick();
            // StartLog keeps only what was printed during Boot, from the mark onward.
            StartLog = m_tee.Since(mark);
        }

        // ---------------- verbs ----------------

        /// <summary>Runs one line (a verb and its words) and returns what was printed while it ran.</summary>
        public string Run(string line)
        {
            // Routes Console.Out through the tee again on every line, in case something replaced
            // the writer since the last line.
            Capture();
            int mark = m_tee.Length;
            line = (line ?? string.Empty).Trim();
            // Blank lines and lines starting with # are neither echoed nor run, and return an
            // empty string.
            if (line.Length == 0 || line.StartsWith("#")) return string.Empty;
            // The echo goes into the captured text, so every non-empty result begins with "> " and
            // the line.
            System.Console.WriteLine("> " + line);
            // After the trim the line is not empty, so w[0] always exists.
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = w[0].ToLowerInvariant();
            // The text after the verb with its inner spacing kept, for the verbs that take free
            // text: console, chat, click, config and env.
            string rest = line.Substring(w[0].Length).Trim();
            try
            {
                switch (verb)
                {
                    case "spawn": Spawn(w); break;
                    case "look": Look(w); break;
                    case "use": Use(w); break;
                    case "useitem": UseItem(w); break;
                    case "give": Give(w); break;
                    case "drop": Drop(w); break;
                    case "inv": Inv(w); break;
                    case "hit": Hit(w); break;
                    case "kill": Kill(w); break;
                    case "key": Key(w); break;
                    // The optional word is a step in seconds, for example "tick 0.5". Without it
                    // the step is PlayerLoop.FrameTime.
                    case "tick": PlayerLoop.Tick(w.Length > 1 ? F(w[1]) : PlayerLoop.FrameTime); break;
                    case "console": Console.instance.TryRunCommand(rest); break;
                    case "chat": Chat.instance.SendText(rest); break;
                    case "screen": Screen(); break;
                    case "click": Click(rest); break;
                    case "put": Put(w); break;
                    case "craft": Craft(w); break;
                    case "enter": Enter(w); break;
                    case "config": Config(rest); break;
                    case "env": Env(rest); break;
                    case "day": Day(w); break;
                    case "biome": Biome(w); break;
                    case "pos": Pos(w, false); break;
                    case "teleport": Pos(w, true); break;
                    case "zdo": Zdo(w); break;
                    case "map": Map(); break;
                    case "help": Say("verbs: spawn look use useitem give drop inv hit kill key tick console chat screen click put craft enter config env day biome pos teleport zdo map quit"); break;
                    case "quit": case "exit": Quit = true; break;
                    default: Say("unknown verb '" + w[0] + "' (help lists the verbs)"); break;
                }
            }
            catch (HostError e) { Say(e.Message); }
            catch (Exception e) { Say("error in '" + line + "': " + e); }
            return m_tee.Since(mark);
        }

        /// <summary>
        /// Thrown for usage and lookup errors; Run prints its message alone.
        /// </summary>
        private sealed class HostError : Exception { public HostError(string m) : base(m) { } }

        private static void Say(string text) => System.Console.WriteLine("[host] " + text);

        /// <summary>
        /// Uses the invariant culture, so "0.5" parses on every machine and "0,5" is refused with a
        /// HostError.
        /// </summary>
        private static float F(string s)
        {
            float v;
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) throw new HostError("not a number: '" + s + "'");
            return v;
        }

        private static int I(string s)
        {
            int v;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) throw new HostError("not a whole number: '" + s + "'");
            return v;
        }

        /// <summary>
        /// Formats to one decimal place, for example (2, 0.04, -3.36) becomes "(2.0, 0.0, -3.4)".
        /// </summary>
        private static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

        /// <summary>
        /// n counts the verb itself, so Need(w, 2, ...) asks for one word after the verb.
        /// </summary>
        private static void Need(string[] w, int n, string usage)
        {
            if (w.Length < n) throw new HostError("usage: " + usage);
        }

        /// <summary>The object of an id: P (the player), a number or a name given with spawn ... as NAME, or else
        /// a prefab name (the live object of that prefab nearest to the player, e.g. one the game spawned).</summary>
        public GameObject Find(string id)
        {
            // Lookup order is the id table first, then a prefab name. A prefab match is returned
            // but not added to the table, so IdOf gives null for it.
            GameObject go;
            if (!m_ids.TryGetValue(id, out go))
            {
                // Among all live instances of that prefab, the one nearest the player wins. The v
                // != null check skips destroyed ones.
                go = ZNetScene.instance.GetAllInstances().Where(v => v != null && Utils.GetPrefabName(v.gameObject).Equals(id, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(v => Vector3.Distance(v.transform.position, Player.transform.position)).Select(v => v.gameObject).FirstOrDefault();
                if (go == null) throw new HostError("no object with id '" + id + "'");
            }
            // An id whose object was destroyed compares equal to null under Unity's ==, so the id
            // gives "gone" instead of a stale object.
            if (go == null) throw new HostError("object '" + id + "' is gone");
            return go;
        }

        /// <summary>
        /// Scans linearly by reference. It returns null for objects reached only by prefab name,
        /// which Name then prints as "?".
        /// </summary>
        public string IdOf(GameObject go)
        {
            foreach (var kv in m_ids) if (ReferenceEquals(kv.Value, go)) return kv.Key;
            return null;
        }

        /// <summary>
        /// Gives the prefab name followed by the id in brackets, for example "Boar(3)", or
        /// "Boar(?)" when the object has no id.
        /// </summary>
        private string Name(GameObject go) => Utils.GetPrefabName(go) + "(" + (IdOf(go) ?? "?") + ")";

        /// <summary>
        /// Returns the point with its height taken from GameStart.GroundHeight at that x and z.
        /// </summary>
        private Vector3 Ground(float x, float z) => new Vector3(x, GameStart.GroundHeight(x, z), z);

        private void Spawn(string[] w)
        {
            Need(w, 2, "spawn <prefab> [level] [x z] [as NAME]");
            List<string> a = w.Skip(1).ToList();
            string alias = null;
            // "as" may appear anywhere in the line. Everything from it onward is cut off, so any
            // word after the name is ignored. For example, "spawn Boar 2 as pig" leaves [Boar, 2]
            // and gives the alias pig.
            int asAt = a.FindIndex(s => s.Equals("as", StringComparison.OrdinalIgnoreCase));
            if (asAt >= 0) { if (asAt + 1 >= a.Count) throw new HostError("usage: spawn <prefab> [level] [x z] [as NAME]"); alias = a[asAt + 1]; a.RemoveRange(asAt, a.Count - asAt); }
            GameObject prefab = ZNetScene.instance.GetPrefab(a[0]);
            if (prefab == null) throw new HostError("unknown prefab '" + a[0] + "'");
            // The level defaults to 1, and SetLevel is only called for levels above 1.
            int level = a.Count > 1 ? I(a[1]) : 1;
            Vector3 me = Player.transform.position;
            // Offsets count only when both x and z are given; a lone number after the level is
            // ignored. The default is 2 along z from the player. For example, "spawn Wolf 3 4 -1"
            // with the player at (10, y, 5) places the wolf on the ground at (14, ?, 4).
            float dx = a.Count > 3 ? F(a[2]) : 0f, dz = a.Count > 3 ? F(a[3]) : 2f;
            Vector3 at = Ground(me.x + dx, me.z + dz);
            GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
            Character c = go.GetComponent<Character>();
            if (c != null && level > 1) c.SetLevel(level);
            // A piece is built by the player: the game's placement stamps the player as its creator.
            Piece piece = go.GetComponent<Piece>();
            if (piece != null) piece.SetCreator(Player.GetPlayerID());
            // An alias that is already taken is overwritten, so "as P" would take P away from the
            // player.
            string id = alias ?? (m_nextId++).ToString(CultureInfo.InvariantCulture);
            m_ids[id] = go;
            // It appears in the next frame drawn (its Start runs then), before the player can act on it.
            PlayerLoop.Tick();
            Say("spawned " + Utils.GetPrefabName(go) + " id=" + id + (c != null ? " level=" + c.GetLevel() : string.Empty) + " at " + V(at));
        }

        private void Look(string[] w)
        {
            Need(w, 2, "look <id>");
            GameObject go = Find(w[1]);
            // The game may refuse the hover. A null GetHoverObject afterwards is treated as the
            // object being out of reach.
            Player.SetHoverObject(go);
            // Both lookups search the parents too, so an id naming a child object still finds its
            // Hoverable and Character.
            Hoverable h = go.GetComponentInParent<Hoverable>();
            Character c = go.GetComponentInParent<Character>();
            if (Player.GetHoverObject() == null)
            {
                // Beyond reach there is no hover text: the crosshair shows what the HUD drew in the frame.
                PlayerLoop.Tick();
                Say("aim " + Name(go) + " (beyond reach): " + (Player.GetHoverCreature() != null ? "creature" : "nothing"));
                string crosshair = Hud.instance != null ? Hud.instance.GetHoverText() : string.Empty;
                if (!string.IsNullOrEmpty(crosshair)) System.Console.WriteLine(crosshair);
                return;
            }
            // A creature's name is the one the game shows over it (the enemy HUD): Character.GetHoverName.
            string name = c != null ? c.GetHoverName() : h != null ? h.GetHoverName() : go.name;
            string text = h != null ? h.GetHoverText() : c != null ? c.GetHoverText() : string.Empty;
            Say("hover " + Name(go) + ": " + name);
            if (!string.IsNullOrEmpty(text)) System.Console.WriteLine(text);
        }

        private void Use(string[] w)
        {
            // "alt" and "hold" are matched anywhere in the line and in any case; all other words
            // are ignored.
            bool alt = w.Any(s => s.Equals("alt", StringComparison.OrdinalIgnoreCase));
            bool hold = w.Any(s => s.Equals("hold", StringComparison.OrdinalIgnoreCase));
            // Acts on whatever the last look left hovered, not on an id given here.
            GameObject go = Player.GetHoverObject();
            if (go == null) throw new HostError("nothing is hovered (look <id> first)");
            if (alt)
            {
                // Shift+E: Shift is down during this frame.
                Input.SetKey(KeyCode.LeftShift, false);
                PlayerLoop.Tick();
            }
            // Taken before the interaction, because the interaction may destroy the object when
            // the frame ends.
            string name = Name(go);
            // The game handles the key inside a frame: what the interaction destroys goes at the frame's end.
            bool done = false;
            PlayerLoop.RunInFrame(() => done = Player.Interact(go, hold, alt));
            Say("use " + name + (alt ? " (alt)" : string.Empty) + (hold ? " (hold)" : string.Empty) + ": " + (done ? "done" : "nothing happened"));
        }

        /// <summary>
        /// Two passes: an item whose drop prefab has that name wins over an item whose shared
        /// m_name matches.
        /// </summary>
        private ItemDrop.ItemData InvItem(Inventory inv, string name)
        {
            return inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && string.Equals(i.m_dropPrefab.name, name, StringComparison.OrdinalIgnoreCase))
                ?? inv.GetAllItems().FirstOrDefault(i => string.Equals(i.m_shared.m_name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static GameObject ItemPrefab(string name)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            // A prefab without an ItemDrop is refused as well, so only real items pass.
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null) throw new HostError("unknown item '" + name + "'");
            return prefab;
        }

        private void UseItem(string[] w)
        {
            Need(w, 2, "useitem <item>");
            Inventory inv = Player.GetInventory();
            ItemDrop.ItemData item = InvItem(inv, w[1]);
            if (item == null) throw new HostError("the player has no " + w[1]);
            GameObject hover = Player.GetHoverObject();
            string on = hover != null ? " on " + Name(hover) : string.Empty;
            // Uses the item as the game does, on whatever is hovered, if anything. The hovered
            // object is only named in the output.
            Player.UseItem(inv, item, false);
            // Counts every stack with that item's shared name, not only the stack that was used.
            Say("useitem " + w[1] + on + ": " + inv.CountItems(item.m_shared.m_name) + " left");
        }

        private void Give(string[] w)
        {
            Need(w, 2, "give <item> [n]");
            GameObject prefab = ItemPrefab(w[1]);
            int n = w.Length > 2 ? I(w[2]) : 1;
            // The floor of 1 keeps the loop moving when the stack size is 0.
            int max = Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            int given = 0;
            // Adds whole stacks until n is reached or the inventory refuses. For example, "give
            // Wood 120" with a stack size of 50 adds 50, 50 and then 20. If the third add fails,
            // the output says "x100 (inventory full)".
            while (given < n)
            {
                int stack = Math.Min(max, n - given);
                if (Player.GetInventory().AddItem(prefab.name, stack, 1, 0, 0L, string.Empty) == null) break;
                given += stack;
            }
            Say("gave " + prefab.name + " x" + given + (given < n ? " (inventory full)" : string.Empty));
        }

        private void Drop(string[] w)
        {
            Need(w, 2, "drop <item> [n]");
            int n = w.Length > 2 ? I(w[2]) : 1;
            Inventory inv = Player.GetInventory();
            // The drop point is 1.5 ahead of the player and 0.5 up.
            Vector3 at = Player.transform.position + Player.transform.forward * 1.5f + Vector3.up * 0.5f;
            ItemDrop.ItemData item = InvItem(inv, w[1]);
            ItemDrop dropped;
            if (item != null)
            {
                // From the inventory, as the inventory window's drop does.
                n = Math.Min(n, item.m_stack);
                ItemDrop.ItemData copy = item.Clone();
                inv.RemoveItem(item, n);
                dropped = ItemDrop.DropItem(copy, n, at, Quaternion.identity);
            }
            else
            {
                // When the player has no such item, a new one is dropped from the prefab's item
                // data. n is not capped in that case.
                dropped = ItemDrop.DropItem(ItemPrefab(w[1]).GetComponent<ItemDrop>().m_itemData, n, at, Quaternion.identity);
            }
            if (dropped == null) throw new HostError("could not drop " + w[1]);
            dropped.OnPlayerDrop();
            // Every drop gets a fresh number, which the output shows as id=.
            string id = (m_nextId++).ToString(CultureInfo.InvariantCulture);
            m_ids[id] = dropped.gameObject;
            Say("dropped " + Utils.GetPrefabName(dropped.gameObject) + " x" + dropped.m_itemData.m_stack + " id=" + id + " at " + V(dropped.transform.position));
        }

        private void Inv(string[] w)
        {
            // With no id, the player's inventory is shown.
            GameObject go = w.Length > 1 ? Find(w[1]) : Player.gameObject;
            Inventory inv = null;
            Humanoid h = go.GetComponent<Humanoid>();
            // A Container anywhere under the object takes precedence over a Humanoid's own
            // inventory.
            Container box = go.GetComponentInChildren<Container>();
            if (box != null) inv = box.GetInventory();
            else if (h != null) inv = h.GetInventory();
            if (inv == null) throw new HostError(Name(go) + " has no inventory");
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            Say("inventory of " + Name(go) + " '" + inv.GetName() + "' " + items.Count + " item(s)" + (items.Count == 0 ? " (empty)" : string.Empty));
            foreach (ItemDrop.ItemData i in items)
                System.Console.WriteLine("  " + Localization.instance.Localize(i.m_shared.m_name) + " (" + (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + ") x" + i.m_stack + (i.m_equipped ? " (equipped)" : string.Empty));
        }

        /// <summary>
        /// Each name must match a field "m_" + name of HitData.DamageTypes, because Damage sets
        /// that field by reflection.
        /// </summary>
        private static readonly string[] DamageTypes = { "damage", "blunt", "slash", "pierce", "chop", "pickaxe", "fire", "frost", "lightning", "poison", "spirit" };

        private void Hit(string[] w)
        {
            Need(w, 3, "hit <id> <damage> [type] [from <id>]");
            GameObject target = Find(w[1]);
            float damage = F(w[2]);
            string type = "slash";
            GameObject from = null;
            // Every word after the damage is either a type (the last one given wins) or "from
            // <id>". A trailing "from" with no id falls through and produces the usage error.
            for (int i = 3; i < w.Length; i++)
            {
                if (w[i].Equals("from", StringComparison.OrdinalIgnoreCase) && i + 1 < w.Length) from = Find(w[++i]);
                else if (DamageTypes.Contains(w[i].ToLowerInvariant())) type = w[i].ToLowerInvariant();
                else throw new HostError("usage: hit <id> <damage> [" + string.Join("|", DamageTypes) + "] [from <id>]");
            }
            Damage(target, damage, type, from);
        }

        private void Kill(string[] w)
        {
            Need(w, 2, "kill <id>");
            GameObject target = Find(w[1]);
            Character c = target.GetComponent<Character>();
            // Deals at least 1e6 damage, or 100 times the maximum health if that is larger, as the
            // untyped "damage" field. For example, a maximum of 30000 gives 3,000,000.
            Damage(target, c != null ? Math.Max(1e6f, c.GetMaxHealth() * 100f) : 1e6f, "damage", null);
        }

        private void Damage(GameObject target, float damage, string type, GameObject from)
        {
            HitData hit = new HitData();
            // Writes the chosen field in place through a typed reference, so hit.m_damage itself
            // changes and not a boxed copy of it.
            typeof(HitData.DamageTypes).GetField("m_" + type).SetValueDirect(__makeref(hit.m_damage), damage);
            Character attacker = from != null ? from.GetComponent<Character>() : null;
            // Without an attacker the player's position is the origin; the hit's direction runs
            // from the origin to the target.
            Vector3 origin = from != null ? from.transform.position : Player.transform.position;
            Character c = target.GetComponent<Character>();
            hit.m_point = c != null ? c.GetCenterPoint() : target.transform.position;
            hit.m_dir = (target.transform.position - origin).normalized;
            hit.m_toolTier = 4;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.SetAttacker(attacker);
            // A hit from a humanoid is a swing of the weapon in its hand, which names the skill it trains.
            ItemDrop.ItemData weapon = attacker is Humanoid wielder ? wielder.GetCurrentWeapon() : null;
            // Only set when the attacker is a Humanoid holding a weapon; otherwise m_skill keeps
            // its default.
            if (weapon != null) hit.m_skill = weapon.m_shared.m_skillType;
            // A Character takes the hit itself; otherwise any IDestructible on the object itself
            // takes it.
            IDestructible d = c != null ? c : target.GetComponent<IDestructible>();
            if (d == null) throw new HostError(Name(target) + " cannot be hit");
            // Captured before the hit, since the hit may destroy the target when the frame ends.
            string name = Name(target);
            bool creature = c != null;
            PlayerLoop.RunInFrame(() => d.Damage(hit));
            string what = "hit " + name + " " + damage.ToString(CultureInfo.InvariantCulture) + " " + type + (from != null ? " from " + Name(from) : string.Empty);
            // A creature destroyed during the frame makes c compare equal to null, so it takes the
            // second branch and prints "(dead)".
            if (creature && c != null)
                Say(what + ": health " + c.GetHealth().ToString("0.#", CultureInfo.InvariantCulture) + "/" + c.GetMaxHealth().ToString("0.#", CultureInfo.InvariantCulture) + (c.IsDead() ? " (dead)" : string.Empty));
            else
                Say(what + (target == null ? (creature ? " (dead)" : " (destroyed)") : string.Empty));
        }

        private void Key(string[] w)
        {
            Need(w, 2, "key <KeyCode> [hold|release]");
            KeyCode key;
            if (!Enum.TryParse(w[1], true, out key)) throw new HostError("unknown key '" + w[1] + "'");
            string mode = w.Length > 2 ? w[2].ToLowerInvariant() : string.Empty;
            // With no mode the key is pressed but not held. "hold" keeps it down until a later
            // "release". Each form then runs one frame.
            if (mode == "release") Input.ReleaseKey(key);
            else Input.SetKey(key, mode == "hold");
            PlayerLoop.Tick();
        }

        // Draws one frame, so the screen shows what the last verbs opened or closed.
        private void Screen()
        {
            PlayerLoop.Tick();
            // Read after the tick, so it shows the frame just drawn.
            IReadOnlyList<string> lines = GUI.ScreenLines;
            Say("screen: " + lines.Count + " line(s)");
            foreach (string l in lines) System.Console.WriteLine("| " + l);
        }

        private void Click(string label)
        {
            if (label.Length == 0) throw new HostError("usage: click <label>");
            // Runs a frame only after a successful click, so the next screen shows the result.
            if (!GUI.Click(label)) throw new HostError("no button '" + label + "' on the screen");
            PlayerLoop.Tick();
            Say("clicked '" + label + "'");
        }

        private void Put(string[] w)
        {
            Need(w, 3, "put <id> <item> [n]");
            GameObject go = Find(w[1]);
            Container box = go.GetComponentInChildren<Container>();
            if (box == null) throw new HostError(Name(go) + " is no container");
            Inventory mine = Player.GetInventory();
            ItemDrop.ItemData item = InvItem(mine, w[2]);
            if (item == null) throw new HostError("the player has no " + w[2]);
            // Caps the amount at the stack. For example, a stack of 20 with "put chest Wood 50"
            // moves 20, and a missing count also moves the whole stack.
            int n = Math.Min(w.Length > 3 ? I(w[3]) : item.m_stack, item.m_stack);
            // As the container window does: open it, move the stack, close it.
            InventoryGui.instance.Show(box);
            // The moved copy is unequipped, and the player's stack shrinks only if the box
            // accepted it, so a full box leaves the player's items unchanged.
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = n;
            moved.m_equipped = false;
            bool ok = box.GetInventory().AddItem(moved);
            if (ok) mine.RemoveItem(item, n);
            InventoryGui.instance.Hide();
            Say("put " + w[2] + " x" + n + " into " + Name(go) + ": " + (ok ? "done" : "no room"));
        }

        private void Craft(string[] w)
        {
            Need(w, 2, "craft <item>");
            ItemDrop drop = ItemPrefab(w[1]).GetComponent<ItemDrop>();
            // The recipe is looked up by the item's data. Craft returns false when ingredients or
            // room are missing.
            Recipe recipe = ObjectDB.instance.GetRecipe(drop.m_itemData);
            if (recipe == null) throw new HostError("no recipe makes " + w[1]);
            bool ok = InventoryGui.instance.Craft(Player, recipe);
            Say("craft " + w[1] + ": " + (ok ? "done" : "cannot craft (missing ingredients or room)"));
        }

        private void Enter(string[] w)
        {
            Need(w, 2, "enter <id>");
            GameObject go = Find(w[1]);
            Collider me = Player.GetComponent<Collider>();
            int n = 0;
            // The physics engine sends OnTriggerEnter to the behaviours of the trigger entered.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>())
            {
                // Looks for an OnTriggerEnter(Collider) of any visibility. Reflection finds public
                // methods inherited from a base class, but private ones only when they are
                // declared on the behaviour's own type.
                MethodInfo m = mb.GetType().GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Collider) }, null);
                if (m == null) continue;
                // Passes the player's root collider, as if the player had walked into the trigger.
                m.Invoke(mb, new object[] { me });
                n++;
            }
            Say(n == 0 ? Name(go) + " has no trigger" : "entered " + Name(go));
        }

        // Sections and keys may hold spaces: "config 4 - Care Recovery instead of death true" (or with quotes)
        // finds the one split of the words into a section and a key that names a setting; the value is the last word.
        private void Config(string rest)
        {
            List<string> words = Words(rest);
            if (words.Count < 3) throw new HostError("usage: config <section> <key> <value>");
            string value = words[words.Count - 1];
            List<string> middle = words.Take(words.Count - 1).ToList();
            bool found = false;
            // Tries every split, shortest section first. With "4 - Care Recovery instead of death
            // true", the value is "true". k=3 tests section "4 - Care" with key "Recovery instead
            // of death", and so on. The first k that matches any plug-in ends the search, and
            // every plug-in holding that definition is set.
            for (int k = 1; k < middle.Count && !found; k++)
            {
                ConfigDefinition def = new ConfigDefinition(string.Join(" ", middle.Take(k)), string.Join(" ", middle.Skip(k)));
                foreach (PluginInfo info in Chainloader.PluginInfos.Values.ToList())
                {
                    // Plug-ins without a loaded instance are skipped.
                    ConfigFile cfg = info.Instance != null ? info.Instance.Config : null;
                    if (cfg == null || !cfg.ContainsKey(def)) continue;
                    ConfigEntryBase entry = cfg[def];
                    // The text is parsed to the setting's own type, and the printed BoxedValue
                    // shows the result.
                    entry.SetSerializedValue(value);
                    Say("config " + info.Metadata.GUID + " [" + def.Section + "] " + def.Key + " = " + entry.BoxedValue);
                    found = true;
                }
            }
            if (!found) throw new HostError("no setting named by '" + string.Join(" ", middle) + "'");
        }

        // Words of a line; "quoted words" stay one word.
        private static List<string> Words(string text)
        {
            // A quote toggles quoting and is never kept. For example, a "b c" d gives [a, b c, d].
            // An empty "" gives an empty word, and an unclosed quote runs to the end of the text.
            List<string> words = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in text)
            {
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                if (!quoted && char.IsWhiteSpace(ch))
                {
                    if (any) words.Add(cur.ToString());
                    cur.Clear();
                    any = false;
                    continue;
                }
                cur.Append(ch);
                any = true;
            }
            if (any) words.Add(cur.ToString());
            return words;
        }

        private void Env(string name)
        {
            if (name.Length == 0) throw new HostError("usage: env <name|none>");
            // "none" is passed on as an empty name; any other name must be an environment EnvMan
            // knows.
            if (name.Equals("none", StringComparison.OrdinalIgnoreCase)) name = string.Empty;
            else if (EnvMan.instance.GetEnv(name) == null) throw new HostError("unknown environment '" + name + "'");
            EnvMan.instance.SetForceEnvironment(name);
            // A frame runs before the current environment is read back, so the output shows the
            // result.
            PlayerLoop.Tick();
            EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
            Say("environment: " + (env != null ? env.m_name : "none"));
        }

        private void Day(string[] w)
        {
            Need(w, 2, "day <n> [night]");
            bool night = w.Length > 2 && w[2].Equals("night", StringComparison.OrdinalIgnoreCase);
            // Day n at a fraction of 0.5, or 0.9 with "night". The output reads the day and night
            // state back from EnvMan after a frame.
            ZNet.instance.SetNetTime(GameStart.EnvDay(I(w[1]), night ? 0.9f : 0.5f));
            PlayerLoop.Tick();
            Say("day " + EnvMan.instance.GetDay() + (EnvMan.IsNight() ? " (night)" : " (day)"));
        }

        private void Biome(string[] w)
        {
            Need(w, 2, "biome <name>");
            Heightmap.Biome biome;
            if (!Enum.TryParse(w[1], true, out biome)) throw new HostError("unknown biome '" + w[1] + "'");
            Vector3? at = GameStart.BiomePoint(biome);
            if (at == null) throw new HostError("the map has no " + biome);
            // Moves the player's transform directly, with no teleport.
            Player.transform.position = at.Value;
            PlayerLoop.Tick();
            Say("the player walks to " + V(at.Value) + ": " + Heightmap.FindBiome(Player.transform.position));
        }

        private void Pos(string[] w, bool teleport)
        {
            Need(w, 3, (teleport ? "teleport" : "pos") + " <x> <z>");
            Vector3 at = Ground(F(w[1]), F(w[2]));
            if (teleport)
            {
                Player.TeleportTo(at, Player.transform.rotation, true);
                // Waits at most 20 steps of 0.5 seconds while the game reports a teleport. The
                // position printed is wherever the player is after that.
                for (int i = 0; i < 20 && Player.IsTeleporting(); i++) PlayerLoop.Tick(0.5f);
            }
            else
            {
                Player.transform.position = at;
                PlayerLoop.Tick();
            }
            Say("the player is at " + V(Player.transform.position) + " (" + Heightmap.FindBiome(Player.transform.position) + ")");
        }

        private void Zdo(string[] w)
        {
            Need(w, 2, "zdo <id>");
            GameObject go = Find(w[1]);
            ZNetView view = go.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null) throw new HostError(Name(go) + " has no ZDO");
            Say("zdo " + Name(go) + " " + zdo.m_uid + " owner=" + zdo.GetOwner() + " at " + V(zdo.GetPosition()));
            // ZDO keys are hashes. Known ones are shown by name, others as "#" plus the hash,
            // sorted without regard to case.
            foreach (var kv in zdo.GetAllValues().Select(kv => new KeyValuePair<string, object>(StringExtensionMethods.NameOfHash(kv.Key) ?? ("#" + kv.Key), kv.Value)).OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            {
                object v = kv.Value;
                // Byte arrays show only their length, floats up to three decimals and vectors as V
                // does; everything else is converted with the invariant culture.
                string text = v is byte[] b ? "byte[" + b.Length + "]" : v is float f ? f.ToString("0.###", CultureInfo.InvariantCulture) : v is Vector3 p ? V(p) : Convert.ToString(v, CultureInfo.InvariantCulture);
                System.Console.WriteLine("  " + kv.Key + " = " + text);
            }
        }

        private void Map()
        {
            List<Minimap.PinData> pins = Minimap.instance.GetPins();
            Say("map: " + pins.Count + " pin(s)");
            // Each pin is printed by its own ToString.
            foreach (Minimap.PinData p in pins) System.Console.WriteLine("  " + p);
        }

        // ---------------- output ----------------

        // Console output goes to the host's writer and is kept, so a verb returns what it printed.
        private void Capture()
        {
            // The Synced wrapper is installed only when Console.Out is something else, so repeated
            // calls cost nothing.
            if (!ReferenceEquals(System.Console.Out, m_tee.Synced)) System.Console.SetOut(m_tee.Synced);
        }

        /// <summary>
        /// Copies every write to the inner writer and into a buffer. Length serves as a mark, and
        /// Since(mark) returns what came after it.
        /// </summary>
        private sealed class TeeWriter : TextWriter
        {
            private readonly TextWriter m_inner;
            private readonly StringBuilder m_text = new StringBuilder();
            public readonly TextWriter Synced;

            public TeeWriter(TextWriter inner)
            {
                m_inner = inner;
                // Console writes from other threads, such as the game's loop thread, pass through
                // this synchronized wrapper one at a time.
                Synced = TextWriter.Synchronized(this);
            }

            public override Encoding Encoding => Encoding.UTF8;
            /// <summary>
            /// Every read takes the same lock as the writes, so a mark never falls in the middle of
            /// an append.
            /// </summary>
            public int Length { get { lock (m_text) return m_text.Length; } }
            public string Text { get { lock (m_text) return m_text.ToString(); } }
            /// <summary>
            /// The buffer only grows, so any mark taken earlier stays valid.
            /// </summary>
            public string Since(int mark) { lock (m_text) return m_text.ToString(mark, m_text.Length - mark); }

            /// <summary>
            /// Other overloads of the TextWriter base class end up in these methods, so every kind
            /// of write reaches the buffer.
            /// </summary>
            public override void Write(char value)
            {
                lock (m_text) m_text.Append(value);
                m_inner.Write(value);
            }

            public override void Write(string value)
            {
                lock (m_text) m_text.Append(value);
                m_inner.Write(value);
            }

            public override void WriteLine(string value)
            {
                // The buffer always ends lines with '\n', while the inner writer uses its own line
                // ending.
                lock (m_text) m_text.Append(value).Append('\n');
                m_inner.WriteLine(value);
            }

            public override void Flush() => m_inner.Flush();
        }
    }
}
