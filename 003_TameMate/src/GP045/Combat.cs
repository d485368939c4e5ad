namespace GP045 {
 /// <summary>Network state of a combat-taming encounter.</summary>
 public enum CombatNetworkState { Idle, Engaged, Confirmed, Cooldown }
 /// <summary>Reasons for rejecting a combat-taming request.</summary>
 public enum CombatRejectReason { None, AlreadyEngaged, CreatureDeadOrTamed, InCooldown, ActorDeadOrMissing, TimeoutExpired, Disconnection, PeacefulOrExempt }
 /// <summary>Local session mode.</summary>
 public enum GameMode { Singleplayer, CoopHost, DedicatedServer, RemoteClient, Unsupported }
}
