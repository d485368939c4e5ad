/*
 * Raises the maximum health of fragile tamed creatures and softens wild bonus damage against them,
 * by hooking methods of the core TameMate assembly through Harmony. Install finds the core plugin
 * by id, binds its members into compiled delegates, then patches the health multiplier, the combat
 * modifiers, the health-ensure, taming and XP methods; any failure there removes every gameplay
 * hook. Each before/after hook pair records the health fraction, then recomputes maximum health on
 * the owning peer while keeping that fraction. A per-instance cache of functional base health is
 * cleared on scene destruction or at 2048 entries. The guide-text patches are applied separately,
 * so their failure leaves gameplay active.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TameMate.SoldaVia;
using UnityEngine;
namespace TameMate.Survival
{
 // Pure native-health/difficulty calculations.
 public static class SurvivalPolicy0741
 {
  public static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
  /// <summary>
  /// Lifts health to the lowest of 4× native, 3× damage and 240, never below native; native 50 and
  /// damage 30 give max(50,min(240,min(200,90)))=90.
  /// </summary>
  public static float FunctionalBase(float nativeHealth,float basicDamage)
  {
   // A ranged-only creature may have no melee attack. Fall back to its native health.
   if(!Finite(nativeHealth)||!Finite(basicDamage)||nativeHealth<=0f||nativeHealth>=200f||basicDamage<=0f)return nativeHealth;
   return Math.Max(nativeHealth,Math.Min(240f,Math.Min(nativeHealth*4f,basicDamage*3f)));
  }
  public static float HealthScale(float nativeHealth,float functionalBase,int level,bool special)
  {
   // Returns 1 for special creatures, for invalid native health, or when the functional base does
   // not exceed native health.
   if(special||!Finite(nativeHealth)||!Finite(functionalBase)||nativeHealth<=0f||functionalBase<=nativeHealth)return 1f;
   // Ratio times 1+0.005 per level above 1, capped at 49 levels (+24.5%); native 50, functional 90
   // and level 11 give 1.8×1.05=1.89.
   return functionalBase/nativeHealth*(1f+Math.Min(49,Math.Max(0,level-1))*.005f);
  }
  /// <summary>
  /// Clamped to 0..1; a non-finite or non-positive maximum yields 0.
  /// </summary>
  public static float PreserveFraction(float health,float maximum){return Finite(health)&&Finite(maximum)&&maximum>0f?Math.Max(0f,Math.Min(1f,health/maximum)):0f;}
  /// <summary>
  /// Cap on softened growth; any code other than 0, 2 or 3 uses 1.7.
  /// </summary>
  public static float GrowthLimit(int difficulty){return difficulty==3?2.2f:difficulty==2?1.9f:difficulty==0?1.5f:1.7f;}
  /// <summary>
  /// Example: difficulty 1, 2 stars, growth 2, blood moon 1 give native 2, owned 2, softened
  /// min(1.7,1.5)=1.5, factor 2/2×1.5/2=0.75.
  /// </summary>
  public static float IncomingFactor(int difficulty,int stars,float observedGrowth,float bloodMoon)
  {
   if(!Finite(observedGrowth)||observedGrowth<=0f||!Finite(bloodMoon)||bloodMoon<=0f)return 1f;
   // An out-of-range difficulty is treated as 1, and negative stars as 0.
   int d=difficulty>=0&&difficulty<=3?difficulty:1;stars=Math.Max(0,stars);
   float starCoefficient=d==3?.6f:d==2?.55f:d==0?.35f:.5f,exceptionalPerStar=d==3?.18f:d==2?.14f:d==0?.08f:.1f;
   float nativeGrowth=1f+stars*starCoefficient;
   // The first two stars add 0.5 each and later stars add exceptionalPerStar, never exceeding the
   // native growth.
   float ownedGrowth=Math.Min(nativeGrowth,1f+.5f*Math.Min(2,stars)+exceptionalPerStar*Math.Max(0,stars-2));
   // The blood moon multiplier is clamped to 1..3 before it scales the observed growth.
   float observed=observedGrowth*Math.Max(1f,Math.Min(3f,bloodMoon));
   // Above 1, only half of the excess remains, capped by GrowthLimit.
   float softenedGrowth=observed<=1f?observed:Math.Min(GrowthLimit(d),1f+(observed-1f)*.5f);
   return Math.Max(0f,Math.Min(1f,ownedGrowth/nativeGrowth*softenedGrowth/observed));
  }
 }
 public static class SurvivalRuntime0741
 {
  /// <summary>
  /// Kept as two instances so the gameplay patches and the guide patches can each be removed alone.
  /// </summary>
  private static Harmony gameplay,advice;private static ManualLogSource log;
  /// <summary>
  /// Bound into core members by Install; they stay null until Install gets that far.
  /// </summary>
  private static Func<Character,ZNetView> view;private static Func<Character,int> tier,level;private static Func<Character,bool> undead;private static Func<Character,float> healthFactor;
  private static Func<int> difficulty;private static Func<bool> moon;private static Func<float> moonDamage;
  /// <summary>
  /// Keyed by Unity instance id; each entry also stores the Character and its native health so a
  /// reused id is detected.
  /// </summary>
  private static readonly Dictionary<int,SpeciesVitals0741> Species=new Dictionary<int,SpeciesVitals0741>();
  private static readonly int AdviceKey=StringExtensionMethods.GetStableHashCode("TM_0741_SurvivalAdvice");
  private static bool ready,adviceFailed;
  /// <summary>
  /// Throws instead of returning null, so Install's catch rolls back rather than keeping a subset
  /// of the patches.
  /// </summary>
  private static MethodInfo Required(Type type,string name,params Type[] args){MethodInfo method=AccessTools.Method(type,name,args);if(method==null)throw new MissingMethodException(type.FullName,name);return method;}
  /// <summary>
  /// Hooks are looked up by method name on this class, so renaming one breaks its patch.
  /// </summary>
  private static HarmonyMethod Hook(string name){return new HarmonyMethod(typeof(SurvivalRuntime0741),name);}
  public static void Install()
  {
   // Prevents patching twice; ready becomes true only after every gameplay patch succeeds.
   if(ready)return;
   log=BepInEx.Logging.Logger.CreateLogSource("TameMate Survival");
   // Gameplay and advice are applied separately.
   try
   {
   // The core assembly is reached through the loaded plugin instance, and an absent plugin aborts
   // the install.
   BepInEx.PluginInfo info;if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("solrerex.tamemate",out info))throw new InvalidOperationException("TameMate core not loaded");Assembly core=info.Instance.GetType().Assembly;
    Type engine=core.GetType("TameMate.SupremeTierEngine",true),companion=core.GetType("TameMate.CompanionState",true),diff=core.GetType("TameMate.DifficultyManager",true),undeadType=core.GetType("TameMate.UndeadSystem",true);
    // The compiled expression reads the non-public m_nview field without reflection on each call.
    ParameterExpression character=Expression.Parameter(typeof(Character));view=Expression.Lambda<Func<Character,ZNetView>>(Expression.Field(character,AccessTools.Field(typeof(Character),"m_nview")),character).Compile();
    UnaryExpression tierCall=Expression.Convert(Expression.Call(Required(engine,"GetTier",typeof(Character)),character),typeof(int));tier=Expression.Lambda<Func<Character,int>>(tierCall,character).Compile();
    level=(Func<Character,int>)Delegate.CreateDelegate(typeof(Func<Character,int>),Required(companion,"Level",typeof(Character)));
    undead=(Func<Character,bool>)Delegate.CreateDelegate(typeof(Func<Character,bool>),Required(undeadType,"IsUndead",typeof(Character)));
    healthFactor=(Func<Character,float>)Delegate.CreateDelegate(typeof(Func<Character,float>),Required(engine,"GetTierHealthMultiplier",typeof(Character)));
    // The difficulty property is converted to int so it matches the codes used by
    // SurvivalPolicy0741.
    difficulty=Expression.Lambda<Func<int>>(Expression.Convert(Expression.Property(null,AccessTools.Property(diff,"Current")),typeof(int))).Compile();
    moon=(Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),AccessTools.PropertyGetter(core.GetType("TameMate.BloodMoonManager",true),"IsActive"));
    // If the config entry is still null, the multiplier falls back to 1.
    MemberExpression m=Expression.Field(null,AccessTools.Field(core.GetType("TameMate.TameMateConfig",true),"BloodMoonDamageMultiplier"));moonDamage=Expression.Lambda<Func<float>>((Expression)Expression.Condition(Expression.Equal(m,Expression.Constant(null,m.Type)),Expression.Constant(1f),Expression.Property(m,"Value"))).Compile();
    MethodInfo health=Required(engine,"GetTierHealthMultiplier",typeof(Character)),beforeDamage=Required(engine,"ApplyTierCombatModifiers",typeof(Character),typeof(Character),typeof(HitData));
    MethodInfo ensure=Required(engine,"EnsureTierHealthAndScale",typeof(Character),typeof(bool)),tame=Required(typeof(Character),"RPC_SetTamed",typeof(long),typeof(bool)),xp=Required(companion,"AddXp",typeof(Character),typeof(int));
    MethodInfo clear=Required(typeof(ZNetScene),"OnDestroy");gameplay=new Harmony("solrerex.tamemate.survival0741");
    // Health postfixes the core tier multiplier; BeforeDamage and AfterDamage wrap the core combat
    // modifiers.
    gameplay.Patch(health,postfix:Hook("Health"));gameplay.Patch(beforeDamage,Hook("BeforeDamage"),Hook("AfterDamage"));
    gameplay.Patch(ensure,Hook("BeforeEnsure"),Hook("AfterEnsure"));gameplay.Patch(tame,Hook("BeforeTame"),Hook("AfterTame"));
    // Set last, so a throw anywhere before it leaves ready false.
    gameplay.Patch(xp,Hook("BeforeXp"),Hook("AfterXp"));gameplay.Patch(clear,postfix:Hook("Clear"));ready=true;
    log.LogInfo("0.7.42 companion survival active: selective vitals, authoritative recalculation and wild bonus budget. Native attacks and player difficulty retained.");
   }catch(Exception ex){if(gameplay!=null)gameplay.UnpatchSelf();ready=false;Species.Clear();log.LogError("Survival inactive; no partial gameplay hooks retained: "+ex.GetBaseException().Message);return;}
   // Guide patches run after gameplay succeeds; their failure only logs a warning.
   try{advice=new Harmony("solrerex.tamemate.survival-advice0741");advice.Patch(Required(typeof(GlobalBalance),"AppendGuide",typeof(string)),postfix:Hook("Guide"));advice.Patch(Required(typeof(Player),"OnSpawned",typeof(bool)),postfix:Hook("Spawned"));}
   catch(Exception ex){if(advice!=null)advice.UnpatchSelf();log.LogWarning("Survival guide unavailable; gameplay retained: "+ex.GetBaseException().Message);}
  }
  /// <summary>
  /// A null character or an unbound view delegate counts as not ready.
  /// </summary>
  private static bool NetworkReady(Character c){ZNetView nv=c==null||view==null?null:view(c);return nv!=null&&nv.IsValid();}
  private static bool Companion(Character c){return NetworkReady(c)&&!c.IsPlayer()&&c.IsTamed();}
  /// <summary>
  /// Ordinary excludes bosses, undead and tier 9 companions from every health change.
  /// </summary>
  private static bool Ordinary(Character c){return Companion(c)&&!c.IsBoss()&&!undead(c)&&tier(c)!=9;}
  /// <summary>
  /// Only the owning peer writes health, so other peers never overwrite each other.
  /// </summary>
  private static bool Owner(Character c){ZNetView nv=c==null||view==null?null:view(c);return nv!=null&&nv.IsValid()&&nv.IsOwner();}
  /// <summary>
  /// Only horizontal or vertical attacks count; damage is blunt+slash+pierce times the attack
  /// multiplier, and 0 means none usable.
  /// </summary>
  private static float BasicDamage(GameObject prefab)
  {
   if(prefab==null)return 0;ItemDrop drop=prefab.GetComponent<ItemDrop>();if(drop==null||Equals(drop.m_itemData,null)||Equals(drop.m_itemData.m_shared,null))return 0;
   Attack attack=drop.m_itemData.m_shared.m_attack;if(attack==null||(attack.m_attackType!=Attack.AttackType.Horizontal&&attack.m_attackType!=Attack.AttackType.Vertical))return 0;
   HitData.DamageTypes d=drop.m_itemData.GetDamage();float total=(d.m_blunt+d.m_slash+d.m_pierce)*attack.m_damageMultiplier;return SurvivalPolicy0741.Finite(total)&&total>0?total:0f;
  }
  /// <summary>
  /// Keeps the smallest positive damage; a minimum of 0 means none found yet.
  /// </summary>
  private static void Scan(GameObject[] items,ref float minimum){if(items==null)return;for(int i=0;i<items.Length;i++){float value=BasicDamage(items[i]);if(value>0&&(minimum<=0||value<minimum))minimum=value;}}
  private static float Functional(Character c,float native)
  {
    // Natives outside (0,200) bypass the floor. A cache hit needs the same object and native
    // health within 0.001, otherwise the value is recomputed.
    if(native<=0||native>=200)return native;int key=c.GetInstanceID();SpeciesVitals0741 cached;if(Species.TryGetValue(key,out cached)&&ReferenceEquals(cached.Character,c)&&Math.Abs(cached.Native-native)<.001f)return cached.Functional;
    float min=0;Humanoid humanoid=c as Humanoid;
    // The minimum spans default items, random weapons and the unarmed weapon; with none found min
    // stays 0 and FunctionalBase returns native.
    if(humanoid!=null){Scan(humanoid.m_defaultItems,ref min);Scan(humanoid.m_randomWeapon,ref min);if(humanoid.m_unarmedWeapon!=null){float value=BasicDamage(humanoid.m_unarmedWeapon.gameObject);if(value>0&&(min<=0||value<min))min=value;}}
    // The cache is emptied wholesale at 2048 entries to bound its size.
    cached.Character=c;cached.Native=native;cached.Functional=SurvivalPolicy0741.FunctionalBase(native,min);if(Species.Count>=2048)Species.Clear();Species[key]=cached;return cached.Functional;
  }
  public static void Health(Character c,ref float __result)
  {
   // Multiplies the core tier multiplier by the floor-and-level scale for ordinary companions
   // only.
   if(!Ordinary(c))return;float native=c.GetMaxHealthBase();__result*=SurvivalPolicy0741.HealthScale(native,Functional(c,native),level(c),false);
  }
  /// <summary>
  /// Invalid for non-owners, players, and zero or non-finite health; Level is stored so AfterXp can
  /// detect a level change.
  /// </summary>
  private static VitalsSnapshot0741 Snapshot(Character c){VitalsSnapshot0741 result=new VitalsSnapshot0741();if(!Owner(c)||c.IsPlayer())return result;float health=c.GetHealth(),maximum=c.GetMaxHealth();if(health<=0||maximum<=0||!SurvivalPolicy0741.Finite(health)||!SurvivalPolicy0741.Finite(maximum))return result;result.Valid=true;result.Fraction=SurvivalPolicy0741.PreserveFraction(health,maximum);result.Level=level(c);return result;}
  private static void Recalculate(Character c,VitalsSnapshot0741 s)
  {
   // Target is base health × max(1, star level) × the core tier multiplier; a non-finite or zero
   // target leaves health unchanged.
   if(!s.Valid||!Ordinary(c)||!Owner(c))return;float target=c.GetMaxHealthBase()*Math.Max(1,c.GetLevel())*healthFactor(c);if(!SurvivalPolicy0741.Finite(target)||target<=0)return;
   // Health is set as the saved fraction of the new maximum, so a companion at 50% stays at 50%.
   c.SetMaxHealth(target);c.SetHealth(c.GetMaxHealth()*s.Fraction);
  }
  public static void BeforeEnsure(Character c,out VitalsSnapshot0741 __state){__state=Snapshot(c);}
  public static void AfterEnsure(Character c,VitalsSnapshot0741 __state){Recalculate(c,__state);}
  /// <summary>
  /// Only a real change to tamed on the owner is recorded; otherwise the state is invalid and
  /// AfterTame does nothing.
  /// </summary>
  public static void BeforeTame(Character __instance,bool tamed,out VitalsSnapshot0741 __state){__state=tamed&&Owner(__instance)&&!__instance.IsTamed()?Snapshot(__instance):new VitalsSnapshot0741();}
  public static void AfterTame(Character __instance,VitalsSnapshot0741 __state){Recalculate(__instance,__state);}
  public static void BeforeXp(Character c,out VitalsSnapshot0741 __state){__state=Snapshot(c);}
  /// <summary>
  /// Only a level change recalculates, and the fraction is set to 1 so the companion ends at full
  /// health.
  /// </summary>
  public static void AfterXp(Character c,VitalsSnapshot0741 __state){if(__state.Valid&&level(c)!=__state.Level){__state.Fraction=1;Recalculate(c,__state);}}
  public static void BeforeDamage(Character attacker,Character target,HitData hit,out DamageSnapshot0741 __state)
  {
   // Applies only to wild, non-boss attackers hitting non-boss companions whose native base health
   // is below 200.
   __state=new DamageSnapshot0741();if(!NetworkReady(attacker)||target==null||Equals(hit,null)||attacker.IsPlayer()||attacker.IsTamed()||attacker.IsBoss()||!Companion(target)||target.IsBoss()||target.GetMaxHealthBase()>=200)return;
   float total=hit.GetTotalDamage();if(!SurvivalPolicy0741.Finite(total)||total<=0)return;__state.Valid=true;__state.Before=total;
  }
  public static void AfterDamage(Character attacker,Character target,HitData hit,DamageSnapshot0741 __state)
  {
   // Growth is damage after the core modifiers over damage before; stars are attacker level minus
   // 1. With 20 before and 40 after, a factor of 0.75 leaves 30.
   if(!__state.Valid||Equals(hit,null))return;float total=hit.GetTotalDamage();hit.ApplyModifier(SurvivalPolicy0741.IncomingFactor(difficulty(),Math.Max(0,attacker.GetLevel()-1),total/__state.Before,moon()?moonDamage():1f));
  }
  /// <summary>
  /// Appends English text when the language is English, Spanish otherwise.
  /// </summary>
  public static void Guide(ref string __result){__result+=ModLanguage.IsEnglish?"\n\nCompanion survival: fragile ordinary melee species receive a bounded health floor based on their native basic attack, plus 0.5% health per companion level (up to 24.5%). Assigned points remain separate. Existing ordinary companions recalculate from native stats while preserving their health percentage. Excess wild tier, star, biome and Blood Moon bonuses are softened against companions below 200 native health; stronger companions, native attack damage, bosses and player combat retain their rules. Stronger tiers, equipment and dangerous enemies still matter.":"\n\nSupervivencia de compañeros: las especies ordinarias frágiles con ataque cuerpo a cuerpo reciben una base de salud acotada según su ataque normal y +0.5% de salud por nivel de compañero, hasta 24.5%. Los puntos asignados siguen siendo independientes. Las domas ordinarias se recalculan desde sus estadísticas nativas conservando el porcentaje de salud. Se moderan los bonos acumulados de tier, estrellas, ascensión del bioma y Luna de Sangre contra compañeros con menos de 200 de salud nativa; se conservan las reglas de los compañeros resistentes, el daño base de los ataques, los jefes y el combate del jugador. Los tiers superiores, el equipo y los enemigos peligrosos siguen siendo importantes.";}
  /// <summary>
  /// Clear empties the cache when the scene is destroyed, so entries do not outlive its objects.
  /// </summary>
  public static void Spawned(Player __instance){}public static void Clear(){Species.Clear();}
  /// <summary>
  /// Removes both patch sets and resets state so Install can run again.
  /// </summary>
  public static void Uninstall(){if(advice!=null)advice.UnpatchSelf();if(gameplay!=null)gameplay.UnpatchSelf();ready=false;Species.Clear();adviceFailed=false;}
 }
}
