/*
 * Declares the enums for command targets, companion orders, stances, formations, stats and
 * radial-wheel pages. None sets explicit values, so members count up from zero, and reordering
 * them changes the integer behind each name.
 */
using UnityEngine;

namespace TameMate
{
    internal enum CommandScope
    {
        Individual,
        Nearby,
        SelectedGroup
    }

    internal enum CompanionOrder
    {
        Stay,
        Follow,
        MoveTo,
        Guard,
        Patrol,
        Home,
        Attack
    }

    internal enum CompanionStance
    {
        Passive,
        Flee,
        Defensive,
        Neutral,
        Aggressive
    }

    internal enum CompanionFormation
    {
        Free,
        Wedge,
        Line,
        Circle
    }

    internal enum CompanionStat
    {
        Health,
        Stamina,
        Damage,
        Defense,
        Speed,
        Food
    }

    internal enum WheelPage
    {
        Main,
        Orders,
        Behavior,
        Formation,
        Groups,
        MoreGroups,
        Stats
    }
}
