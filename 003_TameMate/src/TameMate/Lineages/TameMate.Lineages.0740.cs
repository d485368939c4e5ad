/*
 * Static taming rules: a case-insensitive starter set makes tier-1 living creatures peaceful, a
 * table maps tier to level, and a difficulty code picks scale, duration and threshold values.
 */
using System.Collections.Generic;
using System;
namespace TameMate.Lineages
{
 public static class TamingPolicy0740
 {
  private static readonly HashSet<string> Starter=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"Deer","Hare","Seagull","Crow","Chicken","Hen","Boar_piggy"};
  private static readonly int[] Levels={0,1,18,32,46,60,75,88,94,0,98};
  public static bool Peaceful(string prefab,int tier,bool undead){return tier==1&&!undead&&Starter.Contains(prefab??"");}
  public static int Level(int tier){return tier>=0&&tier<Levels.Length?Levels[tier]:0;}
  public static float Scale(int d){return d==3?1.15f:d==1?.85f:d==0?.5f:1;}
  public static float Duration(int d,bool boss){return boss?(d==3?18:d==1?12:d==0?10:15):(d==3?5:d==1?3:d==0?2:4);}
  public static float Threshold(int d,bool boss){float n=d==3?.2f:d==1?.35f:d==0?.45f:.25f;return boss?Math.Min(.25f,n):n;}
  /// <summary>
  /// True when contact began at least Duration ago and the latest contact was within 15; for d=3,
  /// non-boss, first=0, last=4, now=6 this gives true.
  /// </summary>
  public static bool Mature(float now,float first,float last,int d,bool boss){return now>=first&&now-last<=15&&now-first>=Duration(d,boss);}
 }
 public sealed class RequirementValues0740{public int Level,Strength,Agility,Intellect,Body,Vigour;}
}
