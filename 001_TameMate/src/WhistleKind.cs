using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// OnWhistle clamps to 0..Unequip, so a kind added after Unequip needs that bound raised.
    /// </summary>
    internal enum WhistleKind
    {
        Generic,
        Follow,
        Stay,
        Move,
        Attack,
        Regroup,
        Stop,
        Confirm,
        Equip,
        Unequip
    }
}
