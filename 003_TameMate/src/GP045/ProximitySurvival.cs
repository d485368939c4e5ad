/*
 * Tracks time spent close in front of an eligible hostile. Begin marks detection, and Step reports
 * each continuous run of at least 500 ms as a segment, tolerating gaps of up to 1000 ms between
 * steps. Clear forgets detection entirely.
 */
using System;
namespace GP045 { public struct ProximitySurvivalClock {
 long last,segment;bool previous;long lastValidTime;
 public bool Detected{get;private set;}
 /// <summary>
 /// An invalid or non-positive interaction distance gives range 0, which makes CanDetect false;
 /// ranges are capped at 10.
 /// </summary>
 public static float Range(float nativeInteractionDistance){return float.IsNaN(nativeInteractionDistance) || float.IsInfinity(nativeInteractionDistance) || nativeInteractionDistance<=0f?0f:Math.Min(10f,nativeInteractionDistance);}public static bool CanDetect(bool nativeFrontVisual,bool hostile,bool eligible,float distanceSquared,float range){return nativeFrontVisual && hostile && eligible && range>0f && !float.IsNaN(distanceSquared) && distanceSquared>=0f && distanceSquared<=range*range;}
 public void Begin(long now){Detected=true;last=segment=lastValidTime=now;previous=true;}public void Restart(long now){last=segment=lastValidTime=now;previous=false;}public void Clear(){this=default(ProximitySurvivalClock);}
 public bool Step(long now,bool nearAndEligible,bool running,out long start,out long end){start=end=0;bool active=Detected && nearAndEligible && running && now>=last && (now-last)<=1000;if(active){if(!previous){segment=now;previous=true;}lastValidTime=now;last=now;if(now-segment<500)return false;start=segment;end=now;segment=now;return true;}if(now-lastValidTime>2000 || !Detected || !running){last=segment=now;previous=false;return false;}previous=false;last=now;return false;}
}}
