/*
 * Measures time under pressure. Step counts only while a reachable hostile is sensed and an attack
 * is active or an armed lease runs, and it reports each continuous run of at least 500 ms as a
 * start/end segment. Duration converts tier and timing inputs into required milliseconds.
 */
using System;
namespace GP045 {
 /// <summary>Accumulates only the continuous time that the local authority is pressured.</summary>
 public struct PressureClock {
  long last,segmentStart,leaseUntil; bool previous;
  public void Arm(long now,long nativeCadenceMilliseconds) { leaseUntil=now+Math.Max(0L,Math.Min(15000L,nativeCadenceMilliseconds)); }
  public void Reset(long now) { last=now; segmentStart=now; previous=false; leaseUntil=0; }
  public bool Step(long now,bool sensedReachableHostile,bool attackActive,float nativeDt,out long start,out long end) {
   start=end=0;
   bool active=sensedReachableHostile && (attackActive || (leaseUntil>0 && now<=leaseUntil)) && nativeDt>0f && nativeDt<=0.25f && !float.IsNaN(nativeDt) && now>=last && (now-last)<=250;
   if(!active || !previous) { segmentStart=now; last=now; previous=active; return false; }
   last=now;
   if((now-segmentStart)<500) return false;
   start=segmentStart; end=now; segmentStart=now; return true;
  }
  public static long Duration(int minimum,int basis,int tier,float nativeDuration) {
   if(float.IsNaN(nativeDuration) || float.IsInfinity(nativeDuration)) throw new ArgumentException("native duration");
   // Example: minimum 12, basis 15, tier 3 and native 4 give max(12, 15+2+2) = 19, so 19000 ms;
   // results are capped at 60 s.
   double value=Math.Max(Math.Max(10,minimum),Math.Max(10,basis)+Math.Max(0,Math.Min(9,tier-1))+Math.Max(0f,nativeDuration-2f));
   return (long)(Math.Min(60.0,value)*1000.0);
  }
 }
}
