using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq.Expressions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Runtime.CompilerServices;
using UnityEngine;
using System.Collections;
using System.Linq;
using Paths = BepInEx.Paths;
using Logger = Jotunn.Logger;
using Object = UnityEngine.Object;
using BepInEx.Logging;
namespace TameMate.SoldaVia{public sealed class MonstrumDiscovery:MonoBehaviour{static MonstrumDiscovery current;static readonly ManualLogSource Log=BepInEx.Logging.Logger.CreateLogSource("TameMate Discovery");readonly HashSet<string>revealed=new HashSet<string>(),missing=new HashSet<string>();readonly Dictionary<string,float>retryAt=new Dictionary<string,float>();long world;int player;void Awake(){InvokeRepeating(nameof(Poll),5f,10f);}
/// <summary>
/// All state is reset when the world or local player changes, so reveals from one session never
/// carry into another.
/// </summary>
void Poll(){if(Player.m_localPlayer==null||Minimap.instance==null||ZoneSystem.instance==null||ZNet.instance==null)return;current=this;var w=ZNet.instance.GetWorldUID();var p=Player.m_localPlayer.GetInstanceID();if(world!=w||player!=p){revealed.Clear();missing.Clear();retryAt.Clear();world=w;player=p;}
Reveal("defeated_eikthyr","AltarAsmodeus_TW","Asmodeus");Reveal("defeated_gdking","AltarSvalt_TW","Svålt");Reveal("defeated_bonemass","AltarVrykolathas_TW","Vrykolathas");}
/// <summary>
/// Clients cannot search locations themselves, so they ask through the game and wait 60 seconds
/// before asking again. Success is recorded through the minimap postfix, not here.
/// </summary>
void Reveal(string prerequisite,string altar,string title){if(revealed.Contains(altar)||!ZoneSystem.instance.GetGlobalKey(prerequisite))return;if(retryAt.TryGetValue(altar,out var retry)&&Time.time<retry)return;if(!ZNet.instance.IsServer()){if(Game.instance==null)return;retryAt[altar]=Time.time+60f;Game.instance.DiscoverClosestLocation(altar,Player.m_localPlayer.transform.position,title,(int)Minimap.PinType.Boss,false,false);return;}
// When the server has no such location, the same 60-second retry applies and the warning is logged
// only once per altar.
if(!ZoneSystem.instance.FindClosestLocation(altar,Player.m_localPlayer.transform.position,out var instance)){retryAt[altar]=Time.time+60f;if(missing.Add(altar))Log.LogWarning($"Prerequisite {prerequisite} is complete, but world {world} has no registered {altar}. Requesting native discovery with bounded recovery for the missing location.");if(Game.instance!=null)Game.instance.DiscoverClosestLocation(altar,Player.m_localPlayer.transform.position,title,(int)Minimap.PinType.Boss,false,false);return;}
Minimap.instance.DiscoverLocation(instance.m_position,Minimap.PinType.Boss,title,false);revealed.Add(altar);missing.Remove(altar);Log.LogInfo($"Revealed {altar} after {prerequisite} in world {world}.");GuideEvents.Altar(altar,title);}
/// <summary>
/// Maps the pin title back to its altar so discoveries made by the game's own request also count as
/// revealed. Titles must match the ones passed in Poll.
/// </summary>
internal static void Confirm(string title){if(current==null)return;string a=title=="Asmodeus"?"AltarAsmodeus_TW":title=="Svålt"?"AltarSvalt_TW":title=="Vrykolathas"?"AltarVrykolathas_TW":null;if(a!=null){current.revealed.Add(a);current.missing.Remove(a);GuideEvents.Altar(a,title);}}}
[HarmonyPatch(typeof(Minimap),nameof(Minimap.DiscoverLocation))]internal static class MonstrumDiscoveryResponse{[HarmonyPostfix]static void Postfix(string name)=>MonstrumDiscovery.Confirm(name);}
public static class SpecialTierPolicy{
/// <summary>
/// Chance is zero below the required level and rises 5 points per extra level, capped at 1.
/// Example: cat and undead together start at 0.10, so five levels over gives 0.35.
/// </summary>
public static float Chance(int level,int required,bool cat,bool undead)=>level<required?0:Math.Min(1f,(cat&&undead?.10f:cat||undead?.20f:.30f)+.05f*(level-required));
/// <summary>
/// The requirement is lowered relative to the maximum by 14, 16 or 18 and never drops below 1.
/// Example: raw 60 with maximum 70 and both flags gives min(60, 52) = 52.
/// </summary>
public static int Requirement(int raw,int maximum,bool cat,bool undead)=>Math.Max(1,Math.Min(raw,maximum-(cat&&undead?18:cat||undead?16:14)));
/// <summary>
/// Stat kind: 0 health, 1 damage, 2 damage reduction, 3 speed. Tier 9 replaces the incoming value
/// with a fixed multiplier instead of scaling it. Example: wild tier 9 health with scale 2 gives 3
/// then 1+(3-1)*2 = 5; tamed gives 2.40 with no scaling. Reduction is capped at 0.70 at both steps,
/// and speed is never scaled.
/// </summary>
public static float Stat(float original,int tier,bool undead,bool tamed,float scale,int kind){if(tier!=9&&!undead)return original;float v=original;if(tier==9){float m=kind==0?(tamed?2.40f:3f):kind==1?(tamed?1.92f:2.40f):kind==2?(tamed?.28f:.35f):(tamed?1.20f:1.25f);v=m;}if(undead){float m=kind==0?v*(tamed?1.35f:1.50f):kind==1?v*(tamed?1.25f:1.35f):kind==2?Math.Min(.70f,v+(tamed?.08f:.10f)):v*(tamed?1.06f:1.08f);v=m;}if(!tamed&&kind<3)v=kind==2?Math.Min(.70f,v*Math.Max(1,scale)):1+(v-1)*Math.Max(1,scale);return v;}}

#if TAMEMATE_SUPERSEDED // older copies of SpecialTierFeature.cs classes, out of the build (README)
public static class SpecialTiers{
static readonly int SavedTier=StringExtensionMethods.GetStableHashCode("TM_070_BaseTier");static readonly int SavedEvent=StringExtensionMethods.GetStableHashCode("TM_070_CataclysmEvent");
static readonly int LegacyOverride=StringExtensionMethods.GetStableHashCode("tm_tier_override");
static Func<Character,int>tier;static Func<Character,bool>undead;static Func<float>scale;static Func<string>activeEvent;static Action<Character,int>setTier;static Action<Character>invalidate;
static Action invalidateAll;static Action<Character,bool>setUndead;static Action<Player,float>raiseLore;
/// <summary>
/// Runs only once. The tier getter's result is converted to int, so the engine may return a
/// different numeric or enum type.
/// </summary>
public static void Configure(Assembly core){if(tier!=null)return;var tt=core.GetType("TameMate.SupremeTierEngine");var ut=core.GetType("TameMate.UndeadSystem");var c=Expression.Parameter(typeof(Character),"c");tier=Expression.Lambda<Func<Character,int>>(Expression.Convert(Expression.Call(AccessTools.Method(tt,"GetTier"),c),typeof(int)),c).Compile();
undead=(Func<Character,bool>)Delegate.CreateDelegate(typeof(Func<Character,bool>),AccessTools.Method(ut,"IsUndead"));
setUndead=(Action<Character,bool>)Delegate.CreateDelegate(typeof(Action<Character,bool>),AccessTools.Method(ut,"SetUndead"));
setTier=(Action<Character,int>)Delegate.CreateDelegate(typeof(Action<Character,int>),AccessTools.Method(core.GetType("TameMate.CompanionState"),"SetTierOverride"));invalidate=(Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>),AccessTools.Method(tt,"InvalidateTier"));
invalidateAll=(Action)Delegate.CreateDelegate(typeof(Action),AccessTools.Method(tt,"InvalidateAllTiers"));
scale=(Func<float>)Delegate.CreateDelegate(typeof(Func<float>),AccessTools.PropertyGetter(core.GetType("TameMate.DifficultyManager"),"WildTierStatScale"));
activeEvent=(Func<string>)Delegate.CreateDelegate(typeof(Func<string>),AccessTools.PropertyGetter(core.GetType("TameMate.CataclysmIntegration"),"ActiveEvent"));
// The skills hook is optional; lore is raised only when the type exists.
var skills=core.GetType("TameMate.SkillsEngine");if(skills!=null)raiseLore=(Action<Player,float>)Delegate.CreateDelegate(typeof(Action<Player,float>),AccessTools.Method(skills,"RaiseNecroticLore"));}
/// <summary>
/// With owner set, data is returned only if this peer owns the object, so writes never go to a
/// non-owner copy.
/// </summary>
static ZDO Data(Character c,bool owner){var v=c==null?null:c.GetComponent<ZNetView>();return v!=null&&v.IsValid()&&(!owner||v.IsOwner())?v.GetZDO():null;}
public static bool Undead(Character c)=>c!=null&&undead!=null&&undead(c);
public static bool Special(Character c)=>c!=null&&!c.IsPlayer()&&tier!=null&&(Undead(c)||tier(c)==9);
/// <summary>
/// Raw value 11 means "use the saved base tier", read from the creature's data and clamped to
/// 0..10; any other value passes through.
/// </summary>
public static int NormalizeOverride(int raw,Character c)=>raw!=11?raw:ClampSaved(ReadSaved(c));
static int ReadSaved(Character c){var data=Data(c,false);return data==null?0:ClampSaved(data.GetInt(SavedTier,0));}
static int ClampSaved(int value)=>Mathf.Clamp(value,0,10);
public static bool RemovedUndeadGate(Character c)=>false;
public static int PreserveLevel(int value,int minimum,int maximum)=>Math.Max(1,value);
public static void ConsumePrefab(Inventory inventory,string prefab,int count,int quality,bool worldLevel){
if(inventory==null||count<=0)return;
// Removes from the first single stack that holds the whole count; a count spread across several
// stacks is not taken.
foreach(var item in inventory.GetAllItems())if(item!=null&&item.m_stack>=count&&item.m_dropPrefab!=null&&string.Equals(item.m_dropPrefab.name,prefab,StringComparison.OrdinalIgnoreCase)){inventory.RemoveItem(item,count);return;}
}
public static bool BlockNaturalSpecies(string value,string token,Character c)=>!Undead(c)&&value.Contains(token);
/// <summary>
/// A creature saved at tier 9 keeps the event it was saved with; otherwise the event active now
/// applies.
/// </summary>
public static string EventFor(Character c){var data=Data(c,false);if(data!=null&&data.GetInt(SavedTier,0)==9)return data.GetString(SavedEvent,"");return activeEvent();}
static string previousEvent="";
/// <summary>
/// Null is treated as empty, and tier caches are cleared only when the event really changes.
/// </summary>
public static void EventChanged(string value){value=value??"";if(value==previousEvent)return;previousEvent=value;invalidateAll?.Invoke();}
public static void EventChangedForBoss(){invalidateAll?.Invoke();}
/// <summary>
/// Requires network ownership; without it nothing is written. The event name is stored only for
/// tier 9 and cleared for every other tier.
/// </summary>
static void Save(Character c,int value,string variant){var data=Data(c,true);if(data==null)return;value=Mathf.Clamp(value,1,10);data.Set(SavedTier,value,false);data.Set(SavedEvent,value==9?variant??"":"");setTier(c,value);}
public static void CopyReanimated(Character target,int ignored,Character source){Save(target,tier(source),EventFor(source));}
/// <summary>
/// Value 11 keeps the creature's current tier.
/// </summary>
public static void EvolutionTier(Character target,int value)=>Save(target,value==11?tier(target):value,EventFor(target));
public static void KeepUndead(Character target,bool ignored)=>invalidate(target);
public static float Health(float original,Character c)
{
 if(!Special(c))return original;
 int t=tier(c);
 float m=t==9?1f:original;
 // Remove the old difficulty multiplier once, then add the one used for companions.
 if(!c.IsTamed()&&t!=9&&Math.Abs(scale()-1f)>.01f)m=1+(m-1)/Math.Max(.01f,scale());
 // Divides out an undead health factor assumed to be in the incoming value, so Stat's undead
 // factor is not stacked on top of it.
 if(t!=9&&Undead(c))m/=1.25f;
 return SpecialTierPolicy.Stat(m,t,Undead(c),c.IsTamed(),scale(),0);
}
public static float Damage(float original,int t,Character c)=>CachedStat(original,t,c,1);
public static float Reduction(float original,int t,Character c)=>CachedStat(original,t,c,2);
public static float Speed(float original,int t,Character c)=>SpecialTierPolicy.Stat(original,t,Undead(c),c.IsTamed(),scale(),3);
static float CachedStat(float original,int t,Character c,int kind){
bool u=Undead(c);if(t!=9&&!u)return original;float v=original;bool remove=!c.IsTamed()&&Math.Abs(scale()-1f)>.01f;
// Damage is unscaled around 1, matching how Stat scales it; reduction was scaled multiplicatively,
// so it is divided plainly.
if(remove)v=kind==1?1+(v-1)/Math.Max(.01f,scale()):v/Math.Max(.01f,scale());
// Removes the undead adjustment already in the value: damage by the 1.25 factor, reduction by 10
// points, floored at 0.
if(u)v=kind==1?v/1.25f:Math.Max(0,v-.10f);
return SpecialTierPolicy.Stat(v,t,u,c.IsTamed(),scale(),kind);}
public static void BeforeTame(Character c,bool tamed){
// The tier and event are saved before the tamed flag flips, while they still reflect the wild
// creature.
if(tamed&&!c.IsTamed()&&Special(c)&&Data(c,true)!=null)Save(c,tier(c),EventFor(c));
}
public static void AfterTame(Character c,bool tamed){
if(!tamed||!Special(c)||Data(c,true)==null)return;
invalidate(c);NormalizeHealth(c);
if(Player.m_localPlayer!=null)AdviceFeature.Queue("tamemate_special_companion","Un vínculo extraordinario","Cataclysm conserva su tier y elemento al terminar el evento. No-muerto se combina con cualquier tier. Su potencia salvaje se reduce al domesticar: el vínculo no conserva las estadísticas desmedidas del enemigo. Con el bridge visual activo conserva la skin de sus atributos guardados; el tinte No-muerto respeta esa apariencia y mantiene los ojos. Consulta F11.","tamemate_guide");}
public static void NormalizeHealth(Character c)
{
 if(!Special(c))return;var data=Data(c,true);if(data==null)return;
 // Profile code packs the state the health was last fitted for: 10000 base, +100 if tamed, +1000
 // if undead, plus the tier. Example: tamed undead tier 9 is 11109. A change to any part makes the
 // next call refit health once.
 int expect=10000+(c.IsTamed()?100:0)+tier(c)+(Undead(c)?1000:0);
 int got=data.GetInt(Profile,0);if(got==expect)return;invalidate(c);
 // Keeps the current health fraction across the max-health change; the divisor is at least 1 so a
 // zero max cannot divide by zero.
 float ratio=Mathf.Clamp01(c.GetHealth()/Math.Max(1,c.GetMaxHealth()));
 float desired=Math.Max(1,c.GetMaxHealthBase()*c.GetLevel()*HealthMultiplier(c));
 c.SetMaxHealth(desired);c.SetHealth(c.GetMaxHealth()*ratio);data.Set(Profile,expect,false);
 // The notice is shown only when an earlier profile existed, so first-time fitting stays silent.
 if(got>0&&c.IsTamed()&&Player.m_localPlayer!=null)AdviceFeature.Queue("tamemate_special_balance_070_v2","Tus compañeros especiales conservan su fuerza","El ajuste de doma ahora es más suave y solo afecta a Cataclysm y No-muerto. Las domas ordinarias conservan su balance normal. Tus compañeros especiales existentes reciben el ajuste una sola vez, conservando el porcentaje de salud, estrellas, equipo y puntos. F11 muestra los valores actualizados.","tamemate_guide");
}
static readonly int Profile=StringExtensionMethods.GetStableHashCode("TM_070_SpecialProfile");
static Func<Character,float>healthMultiplier;static Func<Character,float>damageMultiplier;static Func<Character,float>reductionMultiplier;static Func<Character,float>speedMultiplier;
public static void ConfigureHealth(Assembly core){var t=core.GetType("TameMate.SupremeTierEngine");var p=new[]{typeof(Character)};healthMultiplier=(Func<Character,float>)Delegate.CreateDelegate(typeof(Func<Character,float>),AccessTools.Method(t,"GetTierHealthMultiplier",p));damageMultiplier=(Func<Character,float>)Delegate.CreateDelegate(typeof(Func<Character,float>),AccessTools.Method(t,"GetTierDamageMultiplier",p));reductionMultiplier=(Func<Character,float>)Delegate.CreateDelegate(typeof(Func<Character,float>),AccessTools.Method(t,"GetTierDamageReduction",p));speedMultiplier=(Func<Character,float>)Delegate.CreateDelegate(typeof(Func<Character,float>),AccessTools.Method(t,"GetTierSpeedMultiplier",p));}
static float HealthMultiplier(Character c)=>healthMultiplier(c);
public static string SummaryWithOriginal(string original,Character c)=>!Special(c)||c.IsBoss()?original:Summary(c);
public static string Summary(Character c)=>c==null?"":(c.IsTamed()?"Compañero":"Salvaje")+(Undead(c)?" No-muerto":"")+": vida x"+healthMultiplier(c).ToString("0.00")+", daño x"+damageMultiplier(c).ToString("0.00")+", reducción "+Mathf.RoundToInt(reductionMultiplier(c)*100)+"%, velocidad x"+speedMultiplier(c).ToString("0.00")+" (modificadores del tier).";
public static bool Peaceful(bool original,Character c)=>original&&!Special(c);
public static bool CanBecomeUndead(bool hasItem,Character c)=>hasItem&&!Undead(c);
public static int EffectiveRequirement(int raw,Character c,int maximum)=>SpecialTierPolicy.Requirement(raw,maximum,c!=null&&tier!=null&&tier(c)==9,Undead(c));
public static float Chance(int level,int required,Character c)=>SpecialTierPolicy.Chance(level,required,tier(c)==9,Undead(c));
public static void Requirements(Character c,ref int level,ref int strength,ref int agility,ref int intelligence,ref int body,ref int vigor)
{
 bool cat=tier(c)==9,und=Undead(c);if(!cat&&!und)return;level+=(cat?5:0)+(und?8:0);
 // Attribute requirements are rounded up. Example: strength 10 for a creature that is both gives
 // 10*1.25 = 12.5, so 13.
 float m=1+(cat?.10f:0)+(und?.15f:0);strength=(int)Math.Ceiling((double)(strength*m));agility=(int)Math.Ceiling((double)(agility*m));
 intelligence=(int)Math.Ceiling((double)(intelligence*m));body=(int)Math.Ceiling((double)(body*m));vigor=(int)Math.Ceiling((double)(vigor*m));
}
/// <summary>
/// Tamed special creatures have element fractions capped at 0.15 for undead and 0.20 otherwise.
/// </summary>
public static float Element(float fraction,Character c)=>c.IsTamed()&&Special(c)?Math.Min(fraction,Undead(c)?.15f:.20f):fraction;
public static float Leech(float fraction,Character c)=>c.IsTamed()&&Undead(c)?Math.Min(fraction,.10f):fraction;
public static float Resistance(float original,Character c)=>c.IsTamed()?original*.25f:0f;
public static bool TryUndeadElixir(Player player,Character target,ItemDrop.ItemData item)
{
 if(player==null||target==null||!target.IsTamed()||item==null||item.m_dropPrefab==null||item.m_dropPrefab.name!="TM_Elixir_Undead")return false;
 if(Undead(target)){player.Message(MessageHud.MessageType.Center,"Esta criatura ya es No-muerta; conserva su tier.");return true;}
 if(Data(target,true)==null){player.Message(MessageHud.MessageType.Center,"La criatura debe estar bajo tu autoridad de red.");return true;}
 // The item must still be in the player's inventory with at least one in the stack; otherwise the
 // use is consumed with no effect.
 if(!player.GetInventory().GetAllItems().Contains(item)||item.m_stack<1)return true;
 // The tier is saved before the undead flag is set, so the undead change does not move the stored
 // tier.
 Save(target,tier(target),EventFor(target));player.GetInventory().RemoveItem(item,1);setUndead(target,true);NormalizeHealth(target);
 if(raiseLore!=null)raiseLore(player,3);player.Message(MessageHud.MessageType.Center,"Vínculo No-muerto: conserva su tier y recibe bonificaciones de compañero.");
 AfterTame(target,true);return true;
}
public static string AppendGuide(string text)=>text+"\n\nCataclysm conserva tier y elemento al domesticar. No-muerto es un estado combinable (Feral No-muerto, Cataclysm No-muerto). Doma de combate: 20% inicial para Cataclysm o No-muerto; 10% al combinar ambos; +5 puntos por nivel adicional hasta 100%. Requisitos adicionales antes del ajuste de dificultad: +5 / +8 / +13 niveles; atributos +10% / +15% / +25%. La comida no evita esta doma especial. Solo Cataclysm y No-muerto reciben una reducción especial suave al domesticar; los demás tiers conservan su balance normal; no se pierden estrellas, inventario ni puntos de compañero.\nCataclysm domesticado: x2.40 vida, x1.92 daño, 28% reducción y x1.20 velocidad por tier. No-muerto domesticado: x1.35 vida, x1.25 daño, +8 puntos de reducción y x1.06 velocidad sobre su tier. Robo de vida máximo 10%; veneno y frío recibidos se reducen 75%, sin inmunidad total. Los valores se combinan y se añaden a la progresión normal.\nCon SeasonalSLSBridge activo, las domas conservan la apariencia de sus atributos guardados de StarLevelSystem. El tinte corporal No-muerto respeta esa skin; sus ojos se conservan. La apariencia no restaura estadísticas salvajes.";}

[HarmonyPatch(typeof(Character),nameof(Character.SetTamed))]
internal static class SpecialTameTransition
{
 [HarmonyPrefix]
 private static void Prefix(Character __instance,bool tamed,out bool __state)
 {
 // __state is true only for a real wild-to-tamed transition; untaming or re-taming an already
 // tamed creature skips both hooks.
 __state = tamed ? !__instance.IsTamed() : false;
 bool flag = !__state;
 if (!flag)
 {
 SpecialTiers.BeforeTame(__instance,tamed);
 }
 }
 [HarmonyPostfix]
 private static void Postfix(Character __instance,bool tamed,bool __state){if(__state)SpecialTiers.AfterTame(__instance,tamed);}
}
// Wild Cataclysm/No-muerto creatures are not tamed by feeding; companions are fed normally.
[HarmonyPatch(typeof(Tameable),"TamingUpdate")]internal static class SpecialFoodGate
{
 [HarmonyPrefix]private static bool Prefix(Tameable __instance)
 {var ch=__instance.GetComponent<Character>();return ch!=null&&ch.IsTamed()||!SpecialTiers.Special(ch);}
}
/// <summary>
/// Identity tests for companions and encounter bosses.
/// </summary>
public static class TamedBossEncounter
{
    public static bool IsCompanion(Character creature)
    {
        return creature != null && creature.IsTamed();
    }

    public static bool IsCompanionBoss(Character creature)
    {
        return creature != null && creature.IsBoss() && creature.IsTamed();
    }

    public static bool IsEncounterBoss(Character creature)
    {
        return creature != null && creature.IsBoss() && !creature.IsTamed();
    }
}

// A tamed boss is a companion: hide the native enemy bar for it.
[HarmonyPatch(typeof(EnemyHud), "TestShow")]
internal static class TamedBossHudVisibility
{
    [HarmonyPrefix]
    internal static bool Prefix(Character c, ref bool __result)
    {
        // Only tamed bosses are affected; every other character keeps the native check.
        if (!TamedBossEncounter.IsCompanionBoss(c)) return true;
        __result = false;
        return false;
    }
}

// The enemy bar is also skipped when it is created directly.
[HarmonyPatch(typeof(EnemyHud), "ShowHud")]
internal static class TamedBossHudCreation
{
    [HarmonyPrefix]
    internal static bool Prefix(Character c)
    {
        return !TamedBossEncounter.IsCompanionBoss(c);
    }
}
#endif
}
