/*
 * Declares evidence records for taming decisions, commits, threats and impacts, plus
 * IProofAuthority, whose methods check one record and return whether it holds. The TameMate
 * namespace adds a resource-name delegate and mastery identifiers and ranks with fixed numeric
 * values.
 */
namespace GP044 { public enum Channel { Combat, Peaceful }
 public enum Transaction { None, Requested, Accepted, Rejected, Confirmed, Reconcile }
 public enum Source { Direct, Projectile, Deferred, Melee }
 public struct DecisionEvidence { public Token Token; public bool Accepted; public long CooldownUntil; }
 public struct CommitEvidence { public Token Token; public long Receipt; }
 public struct ThreatEvidence { public long Id,Start,End; public GP041.Defense Response; }
 public struct ImpactEvidence { public long Id,Action; public string WeaponIdentity; public decimal Health,Maximum,ResolvedDamage; public Source Source; public Channel Channel; }
 public interface IProofAuthority { bool Threat(ThreatEvidence evidence, GP041.Stamp scope, string actor); bool Impact(ImpactEvidence evidence, GP041.Stamp scope, string actor); bool Decision(DecisionEvidence evidence); bool Commit(CommitEvidence evidence); } }
namespace TameMate { public delegate string CustomResourceDelegate(string prefabName, global::Character character); public enum MasteryId { None=0, BeastKing=1, FeralBastion=2, AlphaBloodline=3, StormBeasts=4, MasterTamer=5, GrandCavalier=6, ApexTracker=7, BeastShaman=8 }
 /// <summary>
 /// Ranks run from Locked at 0 to GranMaestro at 5, so comparing their integer values follows rank
 /// order.
 /// </summary>
 public enum MasteryRank { Locked=0, Iniciado=1, Veterano=2, Experto=3, Maestro=4, GranMaestro=5 } }
