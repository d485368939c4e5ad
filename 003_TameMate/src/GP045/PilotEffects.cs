/*
 * The constructor computes a taming decision's new maximum health, health, fury and cooldown once.
 * Apply writes them in that order to an IPilotEffects store, checks authority before each write
 * and confirms the result by reading back, with Stage naming the last step reached.
 */
using System;
namespace GP045 {
 public interface IPilotEffects { bool ValidAuthority(); float Health{get;} float Maximum{get;} int Fury{get;} long Until{get;} void MaximumTo(float value); void HealthTo(float value); void FuryTo(int value); void UntilTo(long value); }
 /// <summary>Applies the health, fury and cooldown outcome of a taming decision in stages and reads it back.</summary>
 public sealed class PilotEffects {
  public readonly float Maximum,Health; public readonly int Fury; public readonly long Until;
  public bool Started,Done; public string Stage="evaluated";
  public PilotEffects(bool accepted,float maximum,float health,int fury,long now) {
   if(float.IsNaN(maximum)||float.IsInfinity(maximum)||maximum<=0f||health<=0f||float.IsNaN(health)||float.IsInfinity(health)||health>maximum) throw new ArgumentException("health");
   int current=Math.Max(0,Math.Min(3,fury)); Fury=accepted?0:Math.Min(3,current+1);
   // Acceptance resets fury to 0 and removes the 10%-per-level fury bonus; rejection raises fury
   // by one, up to 3. With maximum 110 and fury 1, acceptance gives 100 and rejection gives
   // 110*1.2/1.1 = 120.
   Maximum=accepted?maximum/(1f+current*0.1f):maximum*(1f+Fury*0.1f)/(1f+current*0.1f);
   Health=accepted?Maximum*(health/maximum):Math.Max(health,Maximum*0.5f);
   // The 30 s cooldown is added in TimeSpan ticks, so now must be in ticks; an overflowing sum
   // throws.
   Until=accepted?0:checked(now+TimeSpan.FromSeconds(30).Ticks);
   if(float.IsInfinity(Maximum)||float.IsNaN(Maximum)||Maximum<=0f||float.IsInfinity(Health)||float.IsNaN(Health)||Health<=0f) throw new ArgumentException("effect target");
  }
  static bool Same(float a,float b) { return Math.Abs(a-b)<=Math.Max(0.0001f,Math.Abs(b)*0.00001f); }
  public bool Apply(IPilotEffects store) {
   // Started is set before the first write, so a failed or partial Apply is never retried and
   // every later call returns false.
   if(Started) return Done && store.ValidAuthority() && Same(store.Maximum,Maximum) && Same(store.Health,Health) && store.Fury==Fury && store.Until==Until;
   Started=true;
   try { Stage="max-health"; if(!store.ValidAuthority()) return false; store.MaximumTo(Maximum); Stage="health"; if(!store.ValidAuthority()) return false; store.HealthTo(Health); Stage="fury"; if(!store.ValidAuthority()) return false; store.FuryTo(Fury); Stage="cooldown"; if(!store.ValidAuthority()) return false; store.UntilTo(Until); Stage="readback"; Done=store.ValidAuthority() && Same(store.Maximum,Maximum) && Same(store.Health,Health) && store.Health>0f && store.Fury==Fury && store.Until==Until; if(Done) Stage="applied"; return Done; } catch { return false; }
  }
 }
}
