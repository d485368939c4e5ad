/*
 * Holds local display and sound preferences and supplies an authority whose Verify rejects every
 * notice. Options are plain fields except Volume, whose setter turns NaN into 0 and clamps other
 * values into 0 to 1, so 1.7 becomes 1.
 */
using System;

namespace GP04.Presentation
{
    public sealed class UnboundAuthority : INoticeAuthority
    { public bool Verify(PhaseNotice notice) { return false; } }

    /// <summary>Platform-independent local preferences. Volume is clamped to
    /// the range 0 to 1 when set.</summary>
    public sealed class PresentationOptions
    {
        public bool English = false;
        private float volume = 0.5f;
        public bool SoundsEnabled = true;
        public bool NoticesVisible = true;
        public bool IndicatorVisible = true;
        public float Volume
        {
            get { return volume; }
            set { volume = float.IsNaN(value) ? 0f : Math.Max(0f, Math.Min(1f, value)); }
        }
    }
}
