/*
 * Brings an accepted tame into a consistent stored state. TryRepair writes the owner attribution
 * first, then the stored tamed flag, then the local one, rechecking scope and owner before each
 * write and verifying all three at the end. Reconciling blocks re-entry and is cleared on every
 * exit, and Complete counts only Consistent and Repaired as success.
 */
namespace GP045 {
 public interface IAcceptedTameState { bool VerifyAcceptedScope(); bool Reconciling{get;set;} bool LocalTamed{get;} bool ZdoTamed{get;} long ExpectedActor{get;} long AttributedActor{get;} void WriteActor(); void WriteZdoTamed(); void WriteLocalTamed(); }
 public enum TameRepair { Consistent, Repaired, Unbound, OwnerConflict, Reentrant, Interrupted }
 /// <summary>Repairs the owner attribution and both stored tamed flags of an accepted tame.</summary>
 public static class TameStateReconciliation {
  public static bool Complete(TameRepair result){return result==TameRepair.Consistent || result==TameRepair.Repaired;}
  public static TameRepair TryRepair(IAcceptedTameState state){
   if(state==null) return TameRepair.Unbound;
   if(state.Reconciling) return TameRepair.Reentrant;
   state.Reconciling=true;
   try {
    if(!state.VerifyAcceptedScope() || state.ExpectedActor<=0) return TameRepair.Unbound;
    long attributed=state.AttributedActor;
    // An existing owner other than the expected one is never overwritten.
    if(attributed!=0 && attributed!=state.ExpectedActor) return TameRepair.OwnerConflict;
    bool changed=false;
    if(attributed==0) { if(!state.VerifyAcceptedScope()) return TameRepair.Unbound; state.WriteActor(); changed=true; if(state.AttributedActor!=state.ExpectedActor) return TameRepair.Interrupted; }
    if(!state.ZdoTamed) { if(!state.VerifyAcceptedScope()) return TameRepair.Unbound; if(state.AttributedActor!=state.ExpectedActor) return TameRepair.OwnerConflict; state.WriteZdoTamed(); changed=true; if(!state.ZdoTamed) return TameRepair.Interrupted; }
    if(!state.LocalTamed) { if(!state.VerifyAcceptedScope()) return TameRepair.Unbound; if(state.AttributedActor!=state.ExpectedActor) return TameRepair.OwnerConflict; state.WriteLocalTamed(); changed=true; }
    // The local flag is not reread right after its write, so this final check covers it; any
    // exception maps to Interrupted.
    if(!state.VerifyAcceptedScope() || !state.LocalTamed || !state.ZdoTamed || state.AttributedActor!=state.ExpectedActor) return TameRepair.Interrupted;
    return changed?TameRepair.Repaired:TameRepair.Consistent;
   } catch { return TameRepair.Interrupted; } finally { state.Reconciling=false; }
  }
 }
}
