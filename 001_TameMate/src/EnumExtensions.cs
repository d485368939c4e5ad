using UnityEngine;

namespace TameMate
{
    internal enum CreatureTier
    {
        /// <summary>
        /// Values start at 1, so zero is not a valid tier and can stand for unset.
        /// </summary>
        Feral = 1,
        Alpha,
        Apex,
        Frostborn,
        Primal,
        Astral,
        Infernal,
        Ancestral,
        Cataclysmic,
        Supreme,
        Undead
    }

    public enum GameDifficulty
    {
        Facil,
        Normal,
        Dificil,
        Supreme
    }

#if TAMEMATE_SUPERSEDED // MountWeightClass builds in MountedExperience.cs
    internal enum MountWeightClass
    {
        Agile,
        Standard,
        Heavy
    }
#endif

    internal enum WorldSeason
    {
        Unknown,
        Spring,
        Summer,
        Fall,
        Winter
    }
}
