/*
 * Gives tier-9 and undead creatures special taming and stat rules, keeps companions in place under
 * a stay order, and hides the enemy HUD for tamed bosses. Configure and ConfigureHealth bind
 * static delegates into types of the core assembly by reflection, and they must run before the
 * other members. Only Undead, Special and EffectiveRequirement check for unbound delegates; the
 * other members call them directly. The base tier, the event name and a health profile code are
 * kept on the creature's network ZDO, and only the owning peer writes them. The Harmony patches
 * send taming, AI movement, feeding and HUD calls into these helpers, and per-AI hold state is
 * kept in a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    public static class SpecialTiers
    {
        /// <summary>
        /// Bound once by Configure; Undead and Special treat a null delegate as "not special".
        /// </summary>
        private static Func<Character, int> tier;
        private static Func<Character, bool> undead;
        private static Func<float> scale;
        private static Func<string> activeEvent;
        private static Action<Character, int> setTier;
        private static Action<Character> invalidate;
        private static Action invalidateAll;
        private static Action<Character, bool> setUndead;
        private static Action<Player, float> raiseLore;
        private static Func<Character, float> healthMultiplier;
        private static Func<Character, float> damageMultiplier;
        private static Func<Character, float> reductionMultiplier;
        private static Func<Character, float> speedMultiplier;
        /// <summary>
        /// Stable string hashes, so every peer computes the same ZDO keys.
        /// </summary>
        private static readonly int SavedTier = "TM_070_BaseTier".GetStableHashCode();
        private static readonly int SavedEvent = "TM_070_CataclysmEvent".GetStableHashCode();
        private static readonly int Override = "tm_tier_override".GetStableHashCode();
        private static readonly int Profile = "TM_070_SpecialProfile".GetStableHashCode();
        /// <summary>
        /// Starts empty, so a first EventChanged with null or an empty name invalidates nothing.
        /// </summary>
        private static string previousEvent = "";

        /// <summary>
        /// Returns early once tier is bound, so repeated calls leave the existing delegates in
        /// place. GetTier is wrapped in a compiled expression that converts its result to int, a
        /// conversion Delegate.CreateDelegate cannot perform.
        /// </summary>
        public static void Configure(Assembly core)
        {
            if (tier != null) return;
            Type engine = core.GetType("TameMate.SupremeTierEngine");
            Type undeadSystem = core.GetType("TameMate.UndeadSystem");
            ParameterExpression c = Expression.Parameter(typeof(Character), "c");
            tier = Expression.Lambda<Func<Character,int>>(Expression.Convert(Expression.Call(AccessTools.Method(engine,"GetTier"),c),typeof(int)),c).Compile();
            undead = (Func<Character,bool>)Delegate.CreateDelegate(typeof(Func<Character,bool>),AccessTools.Method(undeadSystem,"IsUndead"));
            setUndead = (Action<Character,bool>)Delegate.CreateDelegate(typeof(Action<Character,bool>),AccessTools.Method(undeadSystem,"SetUndead"));
            setTier = (Action<Character,int>)Delegate.CreateDelegate(typeof(Action<Character,int>),AccessTools.Method(core.GetType("TameMate.CompanionState"),"SetTierOverride"));
            invalidate = (Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>),AccessTools.Method(engine,"InvalidateTier"));
            invalidateAll = (Action)Delegate.CreateDelegate(typeof(Action),AccessTools.Method(engine,"InvalidateAllTiers"));
            scale = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>),AccessTools.PropertyGetter(core.GetType("TameMate.DifficultyManager"),"WildTierStatScale"));
            activeEvent = (Func<string>)Delegate.CreateDelegate(typeof(Func<string>),AccessTools.PropertyGetter(core.GetType("TameMate.CataclysmIntegration"),"ActiveEvent"));
            // raiseLore stays null when the skills type is absent, and TryUndeadElixir checks for
            // that before calling it.
            Type skills = core.GetType("TameMate.SkillsEngine"); if (skills!=null) raiseLore=(Action<Player,float>)Delegate.CreateDelegate(typeof(Action<Player,float>),AccessTools.Method(skills,"RaiseNecroticLore"));
        }

        /// <summary>
        /// Gives the ZDO only for a valid network view; with owner set it also requires local
        /// ownership, so Save and NormalizeHealth write only on the owning peer. A null character
        /// gives null.
        /// </summary>
        private static ZDO Data(Character c,bool owner)
        {
            ZNetView view = c==null?null:c.GetComponent<ZNetView>();
            return view==null||!view.IsValid()||(owner&&!view.IsOwner()) ? null : view.GetZDO();
        }

        public static bool Undead(Character c)
        {
            return c!=null&&undead!=null&&undead(c);
        }

        public static bool Special(Character c)
        {
            // True for non-player creatures that are undead or have tier 9; always false before
            // Configure has run.
            return c!=null&&!c.IsPlayer()&&tier!=null&&(Undead(c)||tier(c)==9);
        }

        /// <summary>
        /// Replaces raw 11 with the saved base tier clamped to 0..10, or 0 when no ZDO is readable.
        /// Example: raw 11 with saved 4 gives 4; raw 5 gives 5 unchanged.
        /// </summary>
        public static int NormalizeOverride(int raw,Character c)
        {
            if (raw!=11) return raw;
            ZDO data = Data(c,false);
            return data==null ? 0 : Mathf.Clamp(data.GetInt(SavedTier,0),0,10);
        }

        public static bool RemovedUndeadGate(Character c)
        {
            return false;
        }

        public static int PreserveLevel(int value, int minimum, int maximum)
        {
            // The result depends only on value: 0 or a negative value gives 1, and 3 gives 3.
            return Math.Max(1, value);
        }

        public static void ConsumePrefab(Inventory inventory,string prefab,int count,int quality,bool worldLevel)
        {
            if (inventory==null||count<=0) return;
            // Takes count from the first stack whose prefab name matches case-insensitively and
            // holds at least count; smaller matching stacks are skipped. Returning right after
            // RemoveItem ends the loop before the modified list is enumerated again.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) if (item!=null&&item.m_stack>=count&&item.m_dropPrefab!=null&&string.Equals(item.m_dropPrefab.name,prefab,StringComparison.OrdinalIgnoreCase)) { inventory.RemoveItem(item,count); return; }
        }

        public static bool BlockNaturalSpecies(string value,string token,Character c)
        {
            return !Undead(c)&&value.Contains(token);
        }

        public static string EventFor(Character c)
        {
            // A creature whose saved base tier is 9 keeps the event name stored with it; any other
            // creature gets the event that is currently active.
            ZDO data=Data(c,false);
            if (data!=null&&data.GetInt(SavedTier,0)==9) return data.GetString(SavedEvent,"");
            return activeEvent();
        }

        public static void EventChanged(string value)
        {
            // Null counts as empty. Every tier is invalidated only when the name differs from the
            // last one seen, so repeated reports of the same event cost nothing.
            value = value ?? "";
            if (value==previousEvent) return;
            previousEvent=value;
            if (invalidateAll!=null) invalidateAll();
        }

        public static void EventChangedForBoss()
        {
            if (invalidateAll!=null) invalidateAll();
        }

        private static void Save(Character c,int value,string variant)
        {
            // No-op unless the local peer owns the creature.
            ZDO data = Data(c,true);
            if (data==null) return;
            // Stored tiers are 1..10; 11 (undead, which combines with any tier) keeps the stored
            // base tier. The event name is kept only for tier 9 and cleared otherwise.
            value = Mathf.Clamp(NormalizeOverride(value,c),1,10);
            // Example: value 11 with saved base 0 is normalized to 0 and clamped to 1. The ZDO is
            // written before setTier, so anything reading the override finds the stored tier
            // already in place.
            data.Set(SavedTier,value,false);
            data.Set(SavedEvent,value==9 ? (variant ?? "") : "");
            setTier(c,value);
        }

        public static void CopyReanimated(Character target,int ignored,Character source)
        {
            // The target inherits the source's tier and event name; the middle argument is not
            // read.
            Save(target,tier(source),EventFor(source));
        }

        public static void EvolutionTier(Character target,int value)
        {
            // An incoming 11 is replaced by the target's current tier, so undead is never saved as
            // a tier.
            Save(target,value==11 ? tier(target) : value,EventFor(target));
        }

        public static void KeepUndead(Character target,bool ignored)
        {
            invalidate(target);
        }

        public static float Health(float original,Character c)
        {
            // Tier 9 starts from a neutral 1, whatever the original. For others, a wild creature
            // with scale far from 1 has the difficulty scale removed from its bonus, and undead
            // divides by 1.25. Example: original 2.0, scale 2, undead tier 5 gives 1+1/2=1.5, then
            // 1.2, and that is passed to the policy as kind 0.
            if (!Special(c)) return original;
            int t = tier(c);
            float charged = t==9 ? 1f : original;
            if (!c.IsTamed()&&t!=9&&Math.Abs(scale()-1f)>0.01f) charged = 1f+(charged-1f)/Math.Max(0.01f,scale());
            if (t!=9&&Undead(c)) charged/=1.25f;
            return SpecialTierPolicy.Stat(charged,t,Undead(c),c.IsTamed(),scale(),0);
        }

        public static float Damage(float original,int t,Character c)
        {
            return CachedStat(original,t,c,1);
        }

        public static float Reduction(float original,int t,Character c)
        {
            return CachedStat(original,t,c,2);
        }

        public static float Speed(float original,int t,Character c)
        {
            // Speed passes the original straight to the policy as kind 3, with no scale or undead
            // pre-adjustment.
            return SpecialTierPolicy.Stat(original,t,Undead(c),c.IsTamed(),scale(),3);
        }

        private static float CachedStat(float original,int t,Character c,int kind)
        {
            // Applies only to tier 9 or undead; other creatures keep the original. For wild
            // creatures, kind 1 (damage) has the scale removed from its bonus above 1, while kind
            // 2 (reduction) is divided by the scale. Undead then divides damage by 1.25 and
            // subtracts 0.1 from reduction, floored at 0. Example: reduction 0.3, scale 1, undead
            // gives 0.2.
            bool undead=Undead(c);
            if (t!=9&&!undead) return original;
            float baseValue=original;
            if (!c.IsTamed()&&Math.Abs(scale()-1f)>0.01f)
            {
                baseValue = kind==1 ? 1f+(baseValue-1f)/Math.Max(0.01f,scale()) : baseValue/Math.Max(0.01f,scale());
            }
            if (undead)
            {
                baseValue = kind==1 ? baseValue/1.25f : Math.Max(0f,baseValue-0.1f);
            }
            return SpecialTierPolicy.Stat(baseValue,t,undead,c.IsTamed(),scale(),kind);
        }

        public static void BeforeTame(Character c,bool tamed)
        {
            // Runs while the creature is still wild, so its wild tier and event are saved before
            // taming. Without owner access the save is skipped.
            if (!tamed||c.IsTamed()||!Special(c)||Data(c,true)==null) return;
            Save(c,tier(c),EventFor(c));
        }

        public static void AfterTame(Character c,bool tamed)
        {
            // Invalidation comes first so the multiplier read by NormalizeHealth reflects the
            // tamed state. Advice is queued only on a peer with a local player.
            if (!tamed||!Special(c)||Data(c,true)==null) return;
            invalidate(c);
            NormalizeHealth(c);
            if (Player.m_localPlayer!=null) AdviceFeature.Queue("tamemate_special_companion", ModLanguage.Text("Un vínculo extraordinario"), ModLanguage.Text("Cataclysm conserva su tier y elemento al terminar el evento. No-muerto se combina con cualquier tier. Su potencia salvaje se reduce al domesticar: el vínculo no conserva las estadísticas desmedidas del enemigo. Con el bridge visual activo conserva la skin de sus atributos guardados; el tinte No-muerto respeta esa apariencia y mantiene los ojos. Consulta F11."), "tamemate_guide");
        }

        public static void NormalizeHealth(Character c)
        {
            // The profile code packs tamed (+100), tier (0..10) and undead (+1000) above 10000,
            // and the parts cannot collide. Example: a tamed undead tier 9 gives 11109. A matching
            // saved code skips the rescale, so each change of state is applied once.
            if (!Special(c)) return;
            ZDO data = Data(c,true);
            if (data==null) return;
            int expected=10000+(c.IsTamed()?100:0)+tier(c)+(Undead(c)?1000:0);
            int saved=data.GetInt(Profile,0);
            if (saved==expected) return;
            invalidate(c);
            // Keeps the health fraction. Example: 50 of 200 gives 0.25; a new max of 400 gives
            // health 100. The max is at least 1, so the division is never by zero.
            float ratio=Mathf.Clamp01(c.GetHealth()/Math.Max(1f,c.GetMaxHealth()));
            float target=Math.Max(1f,c.GetMaxHealthBase()*c.GetLevel()*HealthMultiplier(c));
            c.SetMaxHealth(target);
            c.SetHealth(c.GetMaxHealth()*ratio);
            data.Set(Profile,expected,false);
            // A saved code of 0 means first normalization, so the notice appears only for
            // companions that were rebalanced from an earlier profile.
            if (saved>0&&c.IsTamed()&&Player.m_localPlayer!=null) AdviceFeature.Queue("tamemate_special_balance_070_v2", ModLanguage.Text("Tus compañeros especiales conservan su fuerza"), ModLanguage.Text("El ajuste de doma ahora es más suave y solo afecta a Cataclysm y No-muerto. Las domas ordinarias conservan su balance normal. Tus compañeros especiales existentes reciben el ajuste una sola vez, conservando el porcentaje de salud, estrellas, equipo y puntos. F11 muestra los valores actualizados."), "tamemate_guide");
        }

        public static void ConfigureHealth(Assembly core)
        {
            // Binds the four multiplier getters that take a Character, separately from Configure.
            // It has no repeat guard. NormalizeHealth and Summary need these bindings.
            Type t=core.GetType("TameMate.SupremeTierEngine"); Type[] parameters={typeof(Character)};
            healthMultiplier=(Func<Character,float>)Delegate.CreateDelegate(typeof(Func<Character,float>),AccessTools.Method(t,"GetTierHealthMultiplier",parameters));
            damageMultiplier=(Func<Character,float>)Delegate.CreateDelegate(typeof(Func<Character,float>),AccessTools.Method(t,"GetTierDamageMultiplier",parameters));
            reductionMultiplier=(Func<Character,float>)Delegate.CreateDelegate(typeof(Func<Character,float>),AccessTools.Method(t,"GetTierDamageReduction",parameters));
            speedMultiplier=(Func<Character,float>)Delegate.CreateDelegate(typeof(Func<Character,float>),AccessTools.Method(t,"GetTierSpeedMultiplier",parameters));
        }

        private static float HealthMultiplier(Character c)
        {
            return healthMultiplier(c);
        }

        public static string SummaryWithOriginal(string original,Character c)
        {
            // Bosses and non-special creatures keep the original text.
            return Special(c) && !c.IsBoss() ? Summary(c) : original;
        }

        public static string Summary(Character c)
        {
            if (c==null) return "";
            // Reduction is shown as a rounded percentage, e.g. 0.28 shows as 28.
            return (c.IsTamed() ? ModLanguage.Text("Compañero") : ModLanguage.Text("Salvaje")) + (Undead(c)?ModLanguage.Text(" No-muerto"):"") + ModLanguage.Text(": vida x")+healthMultiplier(c).ToString("0.00")+ModLanguage.Text(", daño x")+damageMultiplier(c).ToString("0.00")+ModLanguage.Text(", reducción ")+Mathf.RoundToInt(reductionMultiplier(c)*100f)+ModLanguage.Text("%, velocidad x")+speedMultiplier(c).ToString("0.00")+ModLanguage.Text(" (modificadores del tier).");
        }

        public static bool Peaceful(bool original,Character c)
        {
            // A special creature is never reported as peaceful.
            return original && !Special(c);
        }

        public static bool CanBecomeUndead(bool hasItem,Character c)
        {
            return hasItem && !Undead(c);
        }

        public static int EffectiveRequirement(int raw,Character c,int maximum)
        {
            // Unlike Chance and Requirements, this guards against a null creature and an unbound
            // tier delegate before testing for tier 9.
            return SpecialTierPolicy.Requirement(raw,maximum,c!=null&&tier!=null&&tier(c)==9,Undead(c));
        }

        public static float Chance(int level,int required,Character c)
        {
            return SpecialTierPolicy.Chance(level,required,tier(c)==9,Undead(c));
        }

        public static void Requirements(Character c,ref int level,ref int strength,ref int agility,ref int intelligence,ref int body,ref int vigor)
        {
            // Only tier 9 or undead raises requirements. Example with both: level +13 and factor
            // 1.25, so strength 10 becomes ceil(12.5)=13.
            bool cataclysm=tier(c)==9,dead=Undead(c);
            if (!cataclysm&&!dead) return;
            level += (cataclysm?5:0)+(dead?8:0);
            float p = 1f + (cataclysm?0.10f:0f) + (dead?0.15f:0f);
            strength=(int)Math.Ceiling(strength*p); agility=(int)Math.Ceiling(agility*p); intelligence=(int)Math.Ceiling(intelligence*p); body=(int)Math.Ceiling(body*p); vigor=(int)Math.Ceiling(vigor*p);
        }

        public static float Element(float fraction,Character c)
        {
            // Caps the element fraction for tamed special creatures: 0.15 when undead, otherwise
            // 0.2. Example: 0.3 becomes 0.15 for an undead companion.
            return c.IsTamed()&&Special(c)?Math.Min(fraction,Undead(c)?0.15f:0.2f):fraction;
        }

        public static float Leech(float fraction,Character c)
        {
            // Tamed undead creatures are capped at 0.1; every other creature keeps the original.
            return c.IsTamed()&&Undead(c)?Math.Min(fraction,0.1f):fraction;
        }

        public static float Resistance(float original,Character c)
        {
            // Tamed creatures keep a quarter of the original (0.8 gives 0.2); wild ones get 0.
            return c.IsTamed()?original*0.25f:0f;
        }

        public static bool TryUndeadElixir(Player player,Character target,ItemDrop.ItemData item)
        {
            // False means "not this item or target", so the caller carries on; every later path
            // returns true because the use is handled, refusals included.
            if (player==null||target==null||!target.IsTamed()||item==null||item.m_dropPrefab==null||item.m_dropPrefab.name!="TM_Elixir_Undead") return false;
            if (Undead(target))
            {
                player.Message(MessageHud.MessageType.Center,ModLanguage.Text("Esta criatura ya es No-muerta; conserva su tier."));
                return true;
            }
            if (Data(target,true)==null)
            {
                player.Message(MessageHud.MessageType.Center,ModLanguage.Text("La criatura debe estar bajo tu autoridad de red."));
                return true;
            }
            // Re-checks that the item is still in the inventory with at least one unit before
            // anything is consumed.
            if (!player.GetInventory().GetAllItems().Contains(item)||item.m_stack<1) return true;
            // The tier is saved before the undead flag is set, so the stored base tier is the
            // creature's own tier. The item is removed before the state changes.
            Save(target,tier(target),EventFor(target));
            player.GetInventory().RemoveItem(item,1);
            setUndead(target,true);
            NormalizeHealth(target);
            if (raiseLore!=null) raiseLore(player,3f);
            player.Message(MessageHud.MessageType.Center,ModLanguage.Text("Vínculo No-muerto: conserva su tier y recibe bonificaciones de compañero."));
            // AfterTame invalidates and normalizes again; the profile set just above already
            // matches, so health is not rescaled twice.
            AfterTame(target,true);
            return true;
        }

        public static string AppendGuide(string text)
        {
            // Appends the fixed guide text after two line breaks.
            return text + ModLanguage.Text("\n\nCataclysm conserva tier y elemento al domesticar. No-muerto es un estado combinable (Feral No-muerto, Cataclysm No-muerto). Doma de combate: 20% inicial para Cataclysm o No-muerto; 10% al combinar ambos; +5 puntos por nivel adicional hasta 100%. Requisitos adicionales antes del ajuste de dificultad: +5 / +8 / +13 niveles; atributos +10% / +15% / +25%. La comida no evita esta doma especial. Solo Cataclysm y No-muerto reciben una reducción especial suave al domesticar; los demás tiers conservan su balance normal; no se pierden estrellas, inventario ni puntos de compañero.\nCataclysm domesticado: x2.40 vida, x1.92 daño, 28% reducción y x1.20 velocidad por tier. No-muerto domesticado: x1.35 vida, x1.25 daño, +8 puntos de reducción y x1.06 velocidad sobre su tier. Robo de vida máximo 10%; veneno y frío recibidos se reducen 75%, sin inmunidad total. Los valores se combinan y se añaden a la progresión normal.\nCon SeasonalSLSBridge activo, las domas conservan la apariencia de sus atributos guardados de StarLevelSystem. El tinte corporal No-muerto respeta esa skin; sus ojos se conservan. La apariencia no restaura estadísticas salvajes.");
        }
    }

    /// <summary>
    /// The prefix records in __state whether this call turns a wild creature tame. After the
    /// original runs, IsTamed is already true, so the postfix could not tell this on its own.
    /// </summary>
    [HarmonyPatch(typeof(Character),"SetTamed")]
    internal static class SpecialTameTransition
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance,bool tamed,out bool __state)
        {
            __state = tamed && !__instance.IsTamed();
            if (__state) SpecialTiers.BeforeTame(__instance,tamed);
        }

        [HarmonyPostfix]
        private static void Postfix(Character __instance,bool tamed,bool __state)
        {
            if (__state) SpecialTiers.AfterTame(__instance,tamed);
        }
    }

    /// <summary>
    /// Returning false skips the vanilla taming update for wild special creatures, so feeding never
    /// tames them. Tamed, non-special and character-less objects run it normally.
    /// </summary>
    [HarmonyPatch(typeof(Tameable),"TamingUpdate")]
    internal static class SpecialFoodGate
    {
        [HarmonyPrefix]
        private static bool Prefix(Tameable __instance)
        {
            Character c=__instance.GetComponent<Character>();
            return c==null||c.IsTamed()||!SpecialTiers.Special(c);
        }
    }

    internal static class StayCommandCompatibility
    {
        /// <summary>
        /// Stores the remembered stay point and whether the creature is walking back to it, so the
        /// return state persists between frames.
        /// </summary>
        private struct HoldState
        {
            public Vector3 Point;
            public bool Returning;
        }

        /// <summary>
        /// Keyed by AI instance; StayDestroyPatch removes entries when an AI is destroyed.
        /// </summary>
        private static readonly Dictionary<BaseAI,HoldState> States = new Dictionary<BaseAI,HoldState>();
        private static readonly int ActiveKey="tm_command_active".GetStableHashCode();
        internal static readonly int OrderKey="tm_order".GetStableHashCode();
        private static readonly int StanceKey="tm_stance".GetStableHashCode();
        private static readonly int TargetKey="tm_target".GetStableHashCode();
        private static readonly int RecoverKey="tm_recover_until".GetStableHashCode();
        /// <summary>
        /// Bound once to the four-parameter MoveTo overload, selected by its exact parameter types.
        /// </summary>
        private static readonly Func<BaseAI,float,Vector3,float,bool,bool> MoveTo=(Func<BaseAI,float,Vector3,float,bool,bool>)Delegate.CreateDelegate(typeof(Func<BaseAI,float,Vector3,float,bool,bool>),AccessTools.Method(typeof(BaseAI),"MoveTo",new Type[]{typeof(float),typeof(Vector3),typeof(float),typeof(bool)}));

        internal static ZDO CommandData(Character creature,ZNetView view)
        {
            // Only an owned, alive, tamed creature whose ZDO has the active-command flag set gets
            // command data.
            if (creature==null||!creature.IsTamed()||creature.IsDead()||view==null||!view.IsValid()||!view.IsOwner()) return null;
            ZDO data=view.GetZDO();
            return data!=null&&data.GetInt(ActiveKey,0)!=0 ? data : null;
        }

        internal static bool IsStay(Character creature,ZNetView view,out ZDO data)
        {
            data=CommandData(creature,view);
            // An order value of 0 means stay.
            return data!=null&&data.GetInt(OrderKey,0)==0;
        }

        internal static bool Hold(BaseAI ai,Character creature,ZNetView view,float dt)
        {
            ZDO data;
            // True means Hold took over movement for this frame, so the Follow and IdleMovement
            // prefixes skip the vanilla code. It yields when ridden, when stance is 1, when a
            // recovery deadline lies ahead, or when a target exists.
            if (!IsStay(creature,view,out data)||creature.HaveRider()||data.GetInt(StanceKey,2)==1) return false;
            long recover = data.GetLong(RecoverKey,0);
            if (recover!=0)
            {
                // Milliseconds from network time when ZNet exists, otherwise from realtime since
                // startup.
                long now = ZNet.instance==null ? (long)(Time.realtimeSinceStartup*1000f) : (long)(ZNet.instance.GetTimeSeconds()*1000d);
                if (recover>now) return false;
            }
            if (ai.GetTargetCreature()!=null) return false;
            // A missing target defaults to the current position, so the delta is zero and the
            // creature stays put. Non-flying creatures ignore height.
            Vector3 point=data.GetVec3(TargetKey,creature.transform.position),delta=point-creature.transform.position; if (!creature.IsFlying()) delta.y=0f;
            float arrive=ai.m_serpentMovement?3f:1f;
            HoldState state;
            // fresh is true for an AI not seen before or when the stay point has changed.
            bool fresh=!States.TryGetValue(ai,out state)||state.Point!=point;
            bool returning=StayPositionPolicy.ShouldReturn(delta.sqrMagnitude,arrive,state.Returning,fresh);
            // The dictionary is written only when the point or the return flag changed.
            if (fresh||state.Returning!=returning) { state.Point=point; state.Returning=returning; States[ai]=state; }
            if (returning) MoveTo(ai,dt,point,arrive,false); else ai.StopMoving();
            return true;
        }

        internal static void Forget(BaseAI ai) { States.Remove(ai); }
    }

    [HarmonyPatch(typeof(BaseAI),"Follow")]
    internal static class StayNativeFollowPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(BaseAI __instance,Character ___m_character,ZNetView ___m_nview,float dt)
        {
            // Skips the vanilla follow whenever Hold handled the frame.
            return !StayCommandCompatibility.Hold(__instance,___m_character,___m_nview,dt);
        }
    }

    [HarmonyPatch(typeof(BaseAI),"IdleMovement")]
    internal static class StayNativeIdlePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(BaseAI __instance,Character ___m_character,ZNetView ___m_nview,float dt)
        {
            // Same gate for idle wandering, so a staying creature does not roam.
            return !StayCommandCompatibility.Hold(__instance,___m_character,___m_nview,dt);
        }
    }

    [HarmonyPatch(typeof(Tameable),"UpdateSavedFollowTarget")]
    internal static class StaySavedFollowPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Character ___m_character,ZNetView ___m_nview)
        {
            ZDO data=StayCommandCompatibility.CommandData(___m_character,___m_nview);
            // With no active command, or order 1, the vanilla update runs. Otherwise the saved
            // follow target is cleared and the update skipped, so a staying creature is not
            // re-attached to a player.
            if (data==null||data.GetInt(StayCommandCompatibility.OrderKey,0)==1) return true;
            if (!string.IsNullOrEmpty(data.GetString(ZDOVars.s_follow,""))) data.Set(ZDOVars.s_follow,"");
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI),"OnDestroy")]
    internal static class StayDestroyPatch
    {
        /// <summary>
        /// Drops the hold entry so the dictionary does not keep destroyed AIs.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(BaseAI __instance) { StayCommandCompatibility.Forget(__instance); }
    }

    [HarmonyPatch(typeof(MonsterAI),"FindClosestConsumableItem")]
    internal static class StayFoodRangePatch
    {
        [HarmonyPrefix]
        private static void Prefix(MonsterAI __instance,Character ___m_character,ZNetView ___m_nview,ref float maxRange)
        {
            ZDO data;
            // A staying creature searches for food only within its consume range.
            if (StayCommandCompatibility.IsStay(___m_character,___m_nview,out data)) maxRange=Mathf.Min(maxRange,__instance.m_consumeRange);
        }
    }

    [HarmonyPatch(typeof(MonsterAI),"UpdateConsumeItem")]
    internal static class StayFoodTargetPatch
    {
        [HarmonyPrefix]
        private static void Prefix(MonsterAI __instance,Character ___m_character,ZNetView ___m_nview,ref ItemDrop ___m_consumeTarget)
        {
            ZDO data;
            if (___m_consumeTarget==null||!StayCommandCompatibility.IsStay(___m_character,___m_nview,out data)) return;
            // Horizontal distance only; a target beyond the consume range is dropped so the
            // creature does not walk off its stay point to eat.
            Vector3 delta=___m_consumeTarget.transform.position-___m_character.transform.position; delta.y=0f;
            float limit=__instance.m_consumeRange;
            if (delta.sqrMagnitude>limit*limit) ___m_consumeTarget=null;
        }
    }

    public static class StayPositionPolicy
    {
        public static bool ShouldReturn(float distanceSquared,float arrivalDistance,bool returning,bool newPoint)
        {
            // Hysteresis. Example with arrival 1: a settled creature starts returning only beyond
            // 2 (squared distance above 4). Once returning, or for a new point, it keeps going
            // until within 1.
            float threshold=(returning||newPoint)?arrivalDistance:arrivalDistance+1f;
            return distanceSquared>threshold*threshold;
        }
    }

    public static class TamedBossEncounter
    {
        /// <summary>
        /// Any tamed creature counts, boss or not.
        /// </summary>
        public static bool IsCompanion(Character creature)
        {
            return creature!=null&&creature.IsTamed();
        }

        public static bool IsCompanionBoss(Character creature)
        {
            return creature!=null&&creature.IsBoss()&&creature.IsTamed();
        }

        public static bool IsEncounterBoss(Character creature)
        {
            return creature!=null&&creature.IsBoss()&&!creature.IsTamed();
        }
    }

    [HarmonyPatch(typeof(EnemyHud),"TestShow")]
    internal static class TamedBossHudVisibility
    {
        [HarmonyPrefix]
        internal static bool Prefix(Character c,ref bool __result)
        {
            // Tamed bosses report "do not show" and skip the original test; all others fall
            // through to it.
            if (!TamedBossEncounter.IsCompanionBoss(c)) return true;
            __result=false;
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyHud),"ShowHud")]
    internal static class TamedBossHudCreation
    {
        [HarmonyPrefix]
        internal static bool Prefix(Character c) { return !TamedBossEncounter.IsCompanionBoss(c); }
    }
}
