// Stand-in for the PortablePals mod (Pal Stones carry a creature, with the stored values that other mods
// register, from one save to the next). TameMate calls only API.AddZDOToSavedValues (by type name); the
// plug-in's GUID is not looked up, so the stand-in uses the mod's name.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;

namespace PortablePals
{
    [BepInPlugin("PortablePals", "PortablePals", "1.0.0")]
    public class PortablePalsPlugin : BaseUnityPlugin { }

    public static class API
    {
        // The stored values a Pal Stone keeps, by key name, in the order they were registered.
        private static readonly List<string> s_savedValues = new List<string>();
        private static readonly ManualLogSource Log = Logger.CreateLogSource("PortablePals");

        public static void AddZDOToSavedValues(string key)
        {
            if (string.IsNullOrEmpty(key)) throw new System.ArgumentException("empty ZDO key");
            if (s_savedValues.Contains(key)) return;
            s_savedValues.Add(key);
            Log.LogDebug("Pal Stones keep the stored value " + key);
        }
    }
}
