using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// OnWhistle clamps to 0..5, so a kind added after Regroup needs that bound raised.
    /// </summary>
    internal enum WhistleKind
    {
        Generic,
        Follow,
        Stay,
        Move,
        Attack,
        Regroup
    }
}
