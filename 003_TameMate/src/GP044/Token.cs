namespace GP044 {
 /// <summary>
 /// One capture request: the authority stamp, actor, encounter, attempt, impact and action that are
 /// exchanged as one unit. A default token has no scope and matches nothing.
 /// </summary>
 public struct Token {
  public GP041.Stamp Scope; public string Actor; public long Encounter, Attempt, Impact, Action;
  public bool Matches(Token other) { return Scope != null && Scope.Matches(other.Scope) && Actor == other.Actor && Encounter == other.Encounter && Attempt == other.Attempt && Impact == other.Impact && Action == other.Action; }
 }
 /// <summary>Accepted GP041 defenses: Block through Survive.</summary>
 public static class Responses { public const GP041.Defense Stance = GP041.Defense.Block, Withdrawal = GP041.Defense.Survive; }
 /// <summary>The channel of a taming impact. ImpactEvidence.Channel is left unset, so it is Combat.</summary>
 public static class Channels { public const Channel Tame = Channel.Combat; }
 /// <summary>Accepted impact sources: Projectile through Melee.</summary>
 public static class Sources { public const Source Player = Source.Projectile, Vehicle = Source.Melee; }
}
