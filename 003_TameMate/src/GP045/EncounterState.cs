namespace GP045 {
 /// <summary>State stored in tm_combat_state. Challenge is 1, which NativeAdapters also tests as a raw value.</summary>
 public enum EncounterState { Idle, Challenge = 1, Resolved, Cooldown }
}
