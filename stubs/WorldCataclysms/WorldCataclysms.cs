// Stand-in for the World Cataclysms mod (mitsu.worldcataclysms): a world event manager that holds the current
// event and its phase (Warning, then Active, then None again). An admin starts one from the console with
// `cataclysm <event>` (Hurricane, Blizzard, ToxicFog, MeteorShower, Tsunami, Thunderstorm, MagicalAurora) and ends it
// with `cataclysm stop`. Its config holds the phase lengths and the damage settings other mods tune.
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using WorldCataclysms.Core;

namespace WorldCataclysms
{
    [BepInPlugin("mitsu.worldcataclysms", "World Cataclysms", "1.0.0")]
    public sealed class WorldCataclysmsPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<float> WarningSeconds, EventSeconds;

        private void Awake()
        {
            WarningSeconds = Config.Bind("General", "WarningSeconds", 30f, "Seconds of warning before an event strikes.");
            EventSeconds = Config.Bind("General", "EventSeconds", 600f, "Seconds an event lasts.");
            // These settings are bound but nothing in this stub reads them, so an event here only
            // moves through its phases and shows its messages. It never deals the frost or
            // structure damage that the settings describe.
            Config.Bind("Blizzard", "PlayerDamage", 2f, "Frost damage a second to players outdoors in a blizzard.");
            Config.Bind("Blizzard", "CreatureDamage", 2f, "Frost damage a second to creatures outdoors in a blizzard.");
            Config.Bind("Blizzard", "EnableStructureDamage", true, "Blizzards damage structures.");
            Config.Bind("Damage", "EnableStructureDamage", true, "Events damage structures.");
            gameObject.AddComponent<WorldEventManager>();
            new Terminal.ConsoleCommand("cataclysm", "[event|stop] start a world cataclysm, or end the current one", args =>
            {
                WorldEventType type;
                if (args.Length > 1 && args[1].Equals("stop", StringComparison.OrdinalIgnoreCase)) WorldEventManager.Instance.StopEvent();
                else if (args.Length > 1 && Enum.TryParse(args[1], true, out type) && type != WorldEventType.None) WorldEventManager.Instance.StartEvent(type);
                else args.Context.AddString("cataclysm: " + WorldEventManager.Instance.EventType + " " + WorldEventManager.Instance.Phase
                    + " (events: " + string.Join(", ", Enum.GetNames(typeof(WorldEventType)), 1, 7) + ")");
            });
        }
    }
}

namespace WorldCataclysms.Core
{
    public enum EventPhase { None, Warning, Active }

    public enum WorldEventType { None, Hurricane, Blizzard, ToxicFog, MeteorShower, Tsunami, Thunderstorm, MagicalAurora }

    public sealed class WorldEventManager : MonoBehaviour
    {
        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("World Cataclysms");
        private float m_phaseEnd;

        public static WorldEventManager Instance { get; private set; }
        public EventPhase Phase { get; private set; }
        public WorldEventType EventType { get; private set; }

        private void Awake() { Instance = this; }

        public void StartEvent(WorldEventType type)
        {
            EventType = type;
            Enter(EventPhase.Warning, WorldCataclysmsPlugin.WarningSeconds.Value);
        }

        public void StopEvent()
        {
            EventType = WorldEventType.None;
            Enter(EventPhase.None, 0f);
        }

        private void Update()
        {
            if (Phase == EventPhase.None || Time.time < m_phaseEnd) return;
            if (Phase == EventPhase.Warning) Enter(EventPhase.Active, WorldCataclysmsPlugin.EventSeconds.Value);
            else StopEvent();
        }

        private void Enter(EventPhase phase, float seconds)
        {
            Phase = phase;
            m_phaseEnd = Time.time + seconds;
            string text = phase == EventPhase.None ? "The cataclysm has passed." : phase == EventPhase.Warning ? "A " + EventType + " is coming!" : "The " + EventType + " strikes!";
            Log.LogInfo(text);
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }
    }
}
