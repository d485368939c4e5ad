// Stand-in for the SeasonalSLSBridge mod (BrameRio.SeasonalSLSBridge): while a season's global key is set
// (Season_Winter, _Spring, _Summer, _Fall, as Seasonality sets them), every eligible creature wears that
// season's skin; a creature that is not eligible (tamed, dead, a boss, or not in the prefab lists) loses it.
// TameMate (AttributeSkinCompatibility) reaches Plugin.Eligible, AllowedPrefabs, ExcludedPrefabs,
// CreatureVisual._materials/_stopped/Update and SeasonalPolicy.PrefabAllowed by these names.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SeasonalSLSBridge
{
    [BepInPlugin("BrameRio.SeasonalSLSBridge", "SeasonalSLSBridge", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        public ConfigEntry<string> AllowedPrefabs;
        public ConfigEntry<string> ExcludedPrefabs;

        private void Awake()
        {
            Instance = this;
            AllowedPrefabs = Config.Bind("Skins", "AllowedPrefabs", "", "Prefabs that wear seasonal skins, comma-separated (empty: all).");
            ExcludedPrefabs = Config.Bind("Skins", "ExcludedPrefabs", "", "Prefabs that never wear seasonal skins, comma-separated.");
        }

        /// <summary>Wild, living, non-boss creatures of the allowed prefabs take part in the seasons.</summary>
        public bool Eligible(Character c)
        {
            return c != null && !c.IsPlayer() && !c.IsTamed() && !c.IsDead() && !c.IsBoss()
                && SeasonalPolicy.PrefabAllowed(Utils.GetPrefabName(c.gameObject), AllowedPrefabs.Value, ExcludedPrefabs.Value);
        }

        private void Update()
        {
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsPlayer() && c.GetComponent<CreatureVisual>() == null) c.gameObject.AddComponent<CreatureVisual>();
        }
    }

    public static class SeasonalPolicy
    {
        private static readonly string[] Seasons = { "Winter", "Spring", "Summer", "Fall" };

        public static bool PrefabAllowed(string prefab, string allowed, string excluded)
        {
            if (string.IsNullOrEmpty(prefab) || Listed(excluded, prefab)) return false;
            return string.IsNullOrWhiteSpace(allowed) || Listed(allowed, prefab);
        }

        private static bool Listed(string list, string prefab)
        {
            if (string.IsNullOrEmpty(list)) return false;
            foreach (string entry in list.Split(','))
                if (string.Equals(entry.Trim(), prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The season whose global key is set, or null.</summary>
        public static string CurrentSeason()
        {
            if (ZoneSystem.instance == null) return null;
            foreach (string season in Seasons)
                if (ZoneSystem.instance.GetGlobalKey("Season_" + season)) return season;
            return null;
        }
    }

    /// <summary>A creature's seasonal skin: the materials it wears while the skin is on.</summary>
    public class CreatureVisual : MonoBehaviour
    {
        private Character _character;
        private readonly List<Material> _materials = new List<Material>();
        private bool _stopped = true;
        private string _season;

        private void Awake() { _character = GetComponent<Character>(); }

        private void Update()
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null || _character == null) return;
            string season = SeasonalPolicy.CurrentSeason();
            if (season != null && plugin.Eligible(_character)) Wear(season);
            else Stop();
        }

        private void Wear(string season)
        {
            if (!_stopped && season == _season) return;
            _materials.Clear();
            _materials.Add(new Material((Shader)null) { name = "SeasonalSkin_" + season });
            foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.sharedMaterials = _materials.ToArray();
            _season = season;
            _stopped = false;
            Debug.Log("[SeasonalSLSBridge] " + _character.GetHoverName() + " wears the " + season + " skin");
        }

        private void Stop()
        {
            if (_stopped) return;
            _materials.Clear();
            _stopped = true;
            Debug.Log("[SeasonalSLSBridge] " + _character.GetHoverName() + " lost its seasonal skin");
        }
    }
}
