// Stand-in for the EpicMMO System mod (WackyMole.EpicMMOSystem): the player's level, experience and attribute
// points, kept in the player's custom data (saved with the profile). Experience added is scaled by RateExp and
// raises the level up to MaxLevel; each level gives FreePointForLevel points to spend on the attributes. The console
// command `epicmmo` prints them; `epicmmo add <attribute> [n]` spends free points. API.EpicMMOSystem_API is the mod's
// API for other mods.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace EpicMMOSystem
{
    public enum Parameter { Strength, Dexterity, Intelligence, Endurance, Vigour, Specializing }

    [BepInPlugin("WackyMole.EpicMMOSystem", "EpicMMOSystem", "1.9.0")]
    public sealed class EpicMMOSystem : BaseUnityPlugin
    {
        /// <summary>
        /// This stub only holds these settings. Attribute points give no damage, armor, health,
        /// stamina or critical bonus, and LossExp takes no experience on death, whereas EpicMMO
        /// System applies them.
        /// </summary>
        public static ConfigEntry<float> rateExp, minLossExp, maxLossExp, physicDamage, physicArmor, addHp, addStamina, magicDamage, critChance, critDmg;
        public static ConfigEntry<int> maxLevel, freePointForLevel, startFreePoint, priceResetPoints, minLevelExp, maxLevelExp;
        public static ConfigEntry<bool> lossExp, enabledLevelControl, lowDamageLevel;

        private void Awake()
        {
            const string level = "1.LevelSystem-----------", strength = "1.LevelSystem Strength--------", endurance = "1.LevelSystem Endurance------",
                intellect = "1.LevelSystem Intellect-----", perk = "5.Optional perk---------", control = "2.Creature level control------";
            Config.Bind("0.General---------------", "Force Server Config", false, "The server's settings win over the clients'.");
            rateExp = Config.Bind(level, "RateExp", 1f, "Experience multiplier.");
            maxLevel = Config.Bind(level, "MaxLevel", 100, "Highest level.");
            freePointForLevel = Config.Bind(level, "FreePointForLevel", 5, "Attribute points gained a level.");
            startFreePoint = Config.Bind(level, "StartFreePoint", 5, "Attribute points at level 1.");
            priceResetPoints = Config.Bind(level, "PriceResetPoints", 3, "Price of a points reset.");
            lossExp = Config.Bind(level, "LossExp", true, "Lose experience on death.");
            minLossExp = Config.Bind(level, "MinLossExp", 0.05f, "Least share of the level's experience lost on death.");
            maxLossExp = Config.Bind(level, "MaxLossExp", 0.25f, "Greatest share of the level's experience lost on death.");
            physicDamage = Config.Bind(strength, "PhysicDamage", 0.2f, "Physical damage a Strength point.");
            critDmg = Config.Bind(strength, "CriticalDmg", 1f, "Critical damage a Strength point.");
            physicArmor = Config.Bind(endurance, "PhysicArmor", 0.2f, "Armor an Endurance point.");
            addStamina = Config.Bind(endurance, "AddStamina", 1f, "Stamina an Endurance point.");
            Config.Bind(endurance, "StaminaReg", 0.5f, "Stamina regeneration an Endurance point.");
            magicDamage = Config.Bind(intellect, "MagicAttack", 0.2f, "Magic damage an Intelligence point.");
            Config.Bind(intellect, "AllowEitrWithoutFood", false, "Eitr from Intelligence without eitr food.");
            addHp = Config.Bind("1.LevelSystem Vigour----------", "AddHp", 1f, "Health a Vigour point.");
            critChance = Config.Bind("1.LevelSystem Specializing----", "Critical Chance", 0.2f, "Critical chance a Specializing point.");
            Config.Bind(perk, "AddDefaultHealth", 0f, "Health added to every player.");
            Config.Bind(perk, "AddDefaultWeight", 0f, "Carry weight added to every player.");
            Config.Bind(perk, "addDefaultEitr", 0f, "Eitr added to every player.");
            enabledLevelControl = Config.Bind(control, "Enabled_creature_level", true, "Creatures have levels.");
            lowDamageLevel = Config.Bind(control, "Low_damage_level", false, "Less damage against creatures above the player's level.");
            minLevelExp = Config.Bind(control, "MinLevelRange", 10, "Levels below the player that still give experience.");
            maxLevelExp = Config.Bind(control, "MaxLevelRange", 10, "Levels above the player that still give experience.");
            LevelSystem.Instance = new LevelSystem();

            new Terminal.ConsoleCommand("epicmmo", "[add <attribute> [n]] your level, experience and attributes; spend free points", args =>
            {
                LevelSystem ls = LevelSystem.Instance;
                Parameter p;
                if (args.Length > 2 && args[1] == "add" && Enum.TryParse(args[2], true, out p))
                {
                    int n = args.Length > 3 ? int.Parse(args[3]) : 1;
                    if (!ls.AddPoints(p, n)) args.Context.AddString("Not enough free points (" + ls.getFreePoints() + ")");
                }
                string text = "Level " + ls.getLevel() + ", exp " + ls.getExp() + "/" + ls.NeedExp(ls.getLevel()) + ", free points " + ls.getFreePoints();
                foreach (Parameter a in Enum.GetValues(typeof(Parameter))) text += ", " + a + " " + ls.getParameter(a);
                args.Context.AddString(text);
            });
        }
    }

    public sealed class LevelSystem
    {
        public static LevelSystem Instance { get; internal set; }

        private static int Get(string key, int fallback)
        {
            string v;
            Player p = Player.m_localPlayer;
            return p != null && p.m_customData.TryGetValue("EpicMMOSystem_" + key, out v) ? int.Parse(v) : fallback;
        }

        private static void Set(string key, int value) { Player.m_localPlayer.m_customData["EpicMMOSystem_" + key] = value.ToString(); }

        public int getLevel() => Get("Level", 1);
        public int getExp() => Get("Exp", 0);
        public int getFreePoints() => Get("FreePoints", EpicMMOSystem.startFreePoint.Value);
        public int getParameter(Parameter parameter) => Get(parameter.ToString(), 0);
        public int NeedExp(int level) => 100 * level;

        public void AddExp(int amount)
        {
            if (Player.m_localPlayer == null || amount <= 0) return;
            int level = getLevel(), exp = getExp() + (int)Math.Round(amount * EpicMMOSystem.rateExp.Value), points = getFreePoints();
            while (level < EpicMMOSystem.maxLevel.Value && exp >= NeedExp(level))
            {
                exp -= NeedExp(level);
                level++;
                points += EpicMMOSystem.freePointForLevel.Value;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Level up! Level " + level);
            }
            Set("Level", level);
            Set("Exp", exp);
            Set("FreePoints", points);
        }

        public bool AddPoints(Parameter parameter, int n)
        {
            if (Player.m_localPlayer == null || n <= 0 || n > getFreePoints()) return false;
            Set("FreePoints", getFreePoints() - n);
            Set(parameter.ToString(), getParameter(parameter) + n);
            return true;
        }
    }
}

namespace API
{
    public static class EpicMMOSystem_API
    {
        public static int GetLevel() => global::EpicMMOSystem.LevelSystem.Instance.getLevel();

        public static void AddExp(int value) => global::EpicMMOSystem.LevelSystem.Instance.AddExp(value);

        public static int GetAttributeRusty(string attribute)
        {
            global::EpicMMOSystem.Parameter p;
            return Enum.TryParse(attribute, true, out p) ? global::EpicMMOSystem.LevelSystem.Instance.getParameter(p) : 0;
        }
    }
}
