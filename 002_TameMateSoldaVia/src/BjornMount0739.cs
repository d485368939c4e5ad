/*
 * Scales enemy hits on players, seats riders on tamed mounts, and starts diagnostics for stalled
 * riding. Rebalance multiplies a hit from an untamed non-player attacker on a player by a policy
 * factor built from attacker level, boss flag, the after/before damage ratio and a blood-moon
 * multiplier that Configure(Assembly) binds once by reflection (1.4 when the config entry is null,
 * clamped to 1–3). AdjustSeat takes seat height and offset from a per-species table, else from
 * collider or character size. Configure(Tameable) seats the saddle, then for Bjorn or Boar links
 * the native AI to this Tameable and attaches the sampler, probe and collision guard.
 */
using System; using System.Linq.Expressions; using System.Runtime.InteropServices; using System.Text; using HarmonyLib; using UnityEngine; namespace TameMate.SoldaVia { public static class CombatBudgetRuntime0738 { private static Func<bool> moonActive; private static Func<float> moonDamage; public static void Configure(System.Reflection.Assembly core){ if(core==null||moonActive!=null)return; Type manager=core.GetType("TameMate.BloodMoonManager"), config=core.GetType("TameMate.TameMateConfig"); var active=(Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),AccessTools.PropertyGetter(manager,"IsActive")); var field=Expression.Field(null,AccessTools.Field(config,"BloodMoonDamageMultiplier"));moonDamage=Expression.Lambda<Func<float>>(Expression.Condition(Expression.Equal(field,Expression.Constant(null,field.Type)),Expression.Constant(1.4f),Expression.Property(field,"Value"))).Compile(); moonActive=active; } public static float Capture(HitData hit){return hit==null?0:hit.GetTotalDamage();} public static void Rebalance(Character attacker,Character target,HitData hit,float before){ if(!attacker||!target||!target.IsPlayer()||attacker.IsPlayer()||attacker.IsTamed()||hit==null||before<=0)return; float after=hit.GetTotalDamage(); if(after<=0||float.IsNaN(after)||float.IsInfinity(after))return; float moon=moonActive!=null&&moonActive()?Mathf.Clamp(moonDamage(),1,3):1f; hit.ApplyModifier(CombatBudgetPolicy0738.Factor(GlobalBalance.Current,Math.Max(0,attacker.GetLevel()-1),attacker.IsBoss(),after/before,moon));} public static float Health(float original,Character c){return !c||c.IsPlayer()||c.IsTamed()||c.IsBoss()?original:CombatBudgetPolicy0738.Health(GlobalBalance.Current,original);} public static float Reduction(float original,Character c){return !c||c.IsPlayer()||c.IsTamed()||c.IsBoss()?original:CombatBudgetPolicy0738.Reduction(GlobalBalance.Current,original);} } public static class BjornMount0739 { private static readonly int Bjorn=StringExtensionMethods.GetStableHashCode("Bjorn"),Boar=StringExtensionMethods.GetStableHashCode("Boar"),Eikthyr=StringExtensionMethods.GetStableHashCode("Eikthyr"),Deer=StringExtensionMethods.GetStableHashCode("Deer"),Wolf=StringExtensionMethods.GetStableHashCode("Wolf"),Lox=StringExtensionMethods.GetStableHashCode("Lox"),Asksvin=StringExtensionMethods.GetStableHashCode("Asksvin"),GrizzlyBear=StringExtensionMethods.GetStableHashCode("GrizzlyBear_TW"),Unbjorn=StringExtensionMethods.GetStableHashCode("Unbjorn"),BjornCub=StringExtensionMethods.GetStableHashCode("BjornCub"),Asmodeus=StringExtensionMethods.GetStableHashCode("Asmodeus"),Asmodeus_TW=StringExtensionMethods.GetStableHashCode("Asmodeus_TW"); private static readonly System.Reflection.FieldInfo NativeTameable=AccessTools.Field(typeof(BaseAI),"m_tamable"); private static readonly BepInEx.Logging.ManualLogSource Log=BepInEx.Logging.Logger.CreateLogSource("TameMate Bjorn"); private static Func<Character,Vector3> BuildRequestedVelocity(){ ParameterExpression c=Expression.Parameter(typeof(Character),"c"); return Expression.Lambda<Func<Character,Vector3>>(Expression.Field(c,AccessTools.Field(typeof(Character),"m_currentVel")),c).Compile(); } private static readonly Func<Character,Vector3> RequestedVelocity=BuildRequestedVelocity(); private static Func<Character,float> BuildAttackMovement(){ ParameterExpression c=Expression.Parameter(typeof(Character),"c"); return Expression.Lambda<Func<Character,float>>(Expression.Call(c,AccessTools.Method(typeof(Character),"GetAttackSpeedFactorMovement")),c).Compile(); } private static readonly Func<Character,float> AttackMovement=BuildAttackMovement(); public static bool Supports(int prefab){ return prefab==Bjorn || prefab==Boar; } public static bool Observes(int prefab){ return prefab==Bjorn || prefab==Boar; } public static string Guide(string content){ return content + (ModLanguage.IsEnglish ? "\n\n<b>Bjorn and Boar riding</b>\nMount Bjorn or Boar through the command wheel. Rider controls take priority while mounted; your ground orders remain stored. Seat height is aligned for all mounts. Eikthyr and tall mounts retain their existing handling. Obstacles, stamina and terrain still limit movement." : "\n\n<b>Montura de Bjorn y jabalí</b>\nMonta a Bjorn o jabalí desde la rueda de órdenes. Mientras los montas, el control del jinete tiene prioridad; tus órdenes de suelo permanecen guardadas. La altura del asiento se ajusta en todas las monturas. Eikthyr y las monturas altas conservan su manejo. Los obstáculos, el aguante y el terreno siguen limitando el movimiento."); } internal static void Advice(){AdviceFeature.Queue("tamemate_bjorn_mount_0739","TameMate 0.7.45",ModLanguage.IsEnglish?"Bjorn now recognizes its rider when mounting. Its stored ground orders resume after dismounting. Eikthyr and tall mounts keep their handling. Obstacles still require a clear path. See F11.":"Bjorn reconoce al jinete al montar. Sus órdenes de suelo permanecen guardadas para cuando desmontes. Eikthyr y las monturas altas conservan su manejo. Los obstáculos siguen requiriendo un camino libre. Consulta F11.","tamemate_guide");} public static Vector3 GetRequestedVelocity(Character c){return c!=null?RequestedVelocity(c):Vector3.zero;} private static bool IsQuadruped(string name,int prefab){ if(prefab==Eikthyr||prefab==Deer||prefab==Boar||prefab==Bjorn||prefab==Wolf||prefab==Lox||prefab==Asksvin||prefab==GrizzlyBear||prefab==Unbjorn||prefab==BjornCub||prefab==Asmodeus||prefab==Asmodeus_TW)return true; if(string.IsNullOrEmpty(name))return false; string value=name.ToLowerInvariant(); return value.Contains("deer")||value.Contains("stag")||value.Contains("elk")||value.Contains("moose")||value.Contains("eikthyr")||value.Contains("asmodeus")||value.Contains("wolf")||value.Contains("dog")||value.Contains("hound")||value.Contains("lox")||value.Contains("boar")||value.Contains("pig")||value.Contains("bear")||value.Contains("bjorn")||value.Contains("asksvin")||value.Contains("horse")||value.Contains("cow")||value.Contains("ox")||value.Contains("bison")||value.Contains("rhino"); } public static void AdjustSeat(Tameable tame,Character c){ if(!tame||!tame.m_saddle||!c)return; var view=c.GetComponent<ZNetView>(); int prefab=view!=null&&view.IsValid()?view.GetZDO().GetPrefab():0; string name=(c.name??"").Replace("(Clone)","").Trim(); if(prefab==0)prefab=StringExtensionMethods.GetStableHashCode(name);string lower=name.ToLowerInvariant(); float seatHeight,seatForward; var capsule=c.GetCollider();if(prefab==Bjorn||prefab==GrizzlyBear||prefab==Unbjorn||lower.Contains("bjorn")||lower.Contains("bear")){seatHeight=2.35f;seatForward=-0.15f;}else if(prefab==Boar||lower.Contains("boar")){seatHeight=0.82f;seatForward=-0.08f;}else if(prefab==Eikthyr||prefab==Asmodeus||prefab==Asmodeus_TW||lower.Contains("eikthyr")||lower.Contains("asmodeus")){seatHeight=2.45f;seatForward=-0.35f;}else if(prefab==Deer||lower.Contains("deer")||lower.Contains("stag")||lower.Contains("elk")){seatHeight=1.15f;seatForward=-0.15f;}else if(prefab==Wolf||lower.Contains("wolf")){seatHeight=1.05f;seatForward=-0.12f;}else if(prefab==Lox||lower.Contains("lox")){seatHeight=2.4f;seatForward=-0.2f;}else if(prefab==Asksvin||lower.Contains("asksvin")){seatHeight=1.55f;seatForward=-0.15f;}else if(prefab==BjornCub){seatHeight=1.2f;seatForward=-0.1f;}else if(capsule!=null){if(capsule.direction==1){if(IsQuadruped(lower,prefab)){seatHeight=capsule.center.y;seatForward=capsule.center.z-Math.Max(0.15f,capsule.radius*0.25f);}else{seatHeight=capsule.center.y+capsule.height*0.35f;seatForward=capsule.center.z-Math.Max(0.12f,capsule.radius*0.2f);}}else{float top=capsule.center.y+capsule.radius;seatHeight=top*(top<1.3f?0.98f:0.88f);seatForward=capsule.center.z-Math.Max(0.08f,capsule.radius*0.08f);}}else{float height=c.GetHeight(),radius=c.GetRadius();if(IsQuadruped(lower,prefab)){seatHeight=height*0.48f;seatForward=-Math.Max(0.15f,radius*0.15f);}else{seatHeight=height>6?height*0.7f:height>2?height*0.68f:Math.Max(0.8f,height*0.72f);seatForward=-Math.Max(0.05f,radius*0.05f);}} tame.m_saddle.transform.localPosition=new Vector3(0,seatHeight,seatForward); if(tame.m_saddle.m_attachPoint!=null && tame.m_saddle.m_attachPoint!=tame.m_saddle.transform){tame.m_saddle.m_attachPoint.localPosition=Vector3.zero;} float seatTop=seatHeight+c.GetRadius();tame.m_saddle.m_maxUseRange=Math.Max(4.5f,seatTop+2.5f); tame.m_saddle.m_detachOffset=new Vector3(c.GetRadius()+1.2f,0,0);} public static void Configure(Tameable tame){ if(!tame||!tame.m_saddle||tame.m_saddle.gameObject.name!="TameMate_VirtualMount")return; var c=tame.GetComponent<Character>(); if(!c||!c.IsTamed())return; AdjustSeat(tame,c); var view=c.GetComponent<ZNetView>();if(view==null||!view.IsValid()||!Observes(view.GetZDO().GetPrefab())){return;} var ai=c.GetBaseAI() as MonsterAI; if(ai==null||ai.gameObject!=c.gameObject||c.GetComponent<Tameable>()!=tame||NativeTameable==null)return; int prefab=view.GetZDO().GetPrefab(); if(Supports(prefab)&&!object.ReferenceEquals(NativeTameable.GetValue(ai),tame)){NativeTameable.SetValue(ai,tame);Log.LogInfo("0.7.45: "+c.name+" native AI/Tameable link synchronized. Rider detection and native saddle routing now use the current component.");}
// For Boar, QuadrupedDrive0737 is added to the saddle object only if absent, given the creature,
// AI and view, and left disabled; a repeated Configure reuses the component and reassigns the same
// references.
if(prefab==Boar){var drive=tame.m_saddle.GetComponent<QuadrupedDrive0737>(); if(drive==null)drive=tame.m_saddle.gameObject.AddComponent<QuadrupedDrive0737>(); drive.Creature=c; drive.Ai=ai; drive.View=view; drive.enabled=false;}
// Each component is looked up before being added, so repeated calls do not stack duplicates. The
// probe goes on the creature because Unity delivers collision callbacks to the object that
// collides; the sampler and guard go on the saddle. Sampler Begin is ignored while it is already
// running for the same creature, saddle and view.
var sample=tame.m_saddle.GetComponent<BjornMountSample0739>(); if(sample==null)sample=tame.m_saddle.gameObject.AddComponent<BjornMountSample0739>(); var probe=c.GetComponent<MountContactProbe0739>(); if(probe==null)probe=c.gameObject.AddComponent<MountContactProbe0739>(); sample.Begin(c,ai,tame.m_saddle,view,c.GetComponent<Rigidbody>(),probe); var guard=tame.m_saddle.GetComponent<RiderCollisionGuard0739>(); if(guard==null)guard=tame.m_saddle.gameObject.AddComponent<RiderCollisionGuard0739>(); guard.Begin(c,tame.m_saddle,view,probe);
} internal static void Blocked(Character c,BaseAI ai,Rigidbody body,int speed){ Log.LogWarning("0.7.45: mounted movement blocked; creature=" + c.name + "; input=" + speed + "; rider=" + c.HaveRider() + "; canMove=" + c.CanMove() + "; sleeping=" + ai.IsSleeping() + "; grounded=" + c.IsOnGround() + "; swimming=" + c.IsSwimming() + "; move=" + c.GetMoveDir() + "; requestedVelocity=" + RequestedVelocity(c) + "; velocity=" + c.GetVelocity() + "; attackMovement=" + AttackMovement(c) + "; jog=" + c.m_speed + "; acceleration=" + c.m_acceleration + "; walk=" + c.m_walkSpeed + "; run=" + c.m_runSpeed + "; kinematic=" + (body!=null && body.isKinematic) + "; position=" + c.transform.position + ". Diagnostic only; collisions and position were not overridden.");} internal static void Snapshot(Character c,BaseAI ai,Rigidbody body,Sadle seat,ZNetView view,int speed,Vector3 input,float displacement,string phase,[Optional] MountContactProbe0739 probe){ Log.LogInfo("0.7.45 diagnostic r2: creature=" + c.name + "; prefab=" + view.GetZDO().GetPrefab()+ "; phase=" + phase + "; owner=" + view.IsOwner()+ "; seatUser=" + seat.HaveValidUser()+ "; localController=" + (Player.m_localPlayer!=null && ReferenceEquals(Player.m_localPlayer.GetDoodadController(),seat))+ "; input=" + speed + "; controlDir=" + input + "; rider=" + c.HaveRider() + "; canMove=" + c.CanMove() + "; sleeping=" + ai.IsSleeping() + "; grounded=" + c.IsOnGround() + "; swimming=" + c.IsSwimming() + "; move=" + c.GetMoveDir() + "; requestedVelocity=" + RequestedVelocity(c)+ "; velocity=" + c.GetVelocity() + "; attackMovement=" + AttackMovement(c) + "; jog=" + c.m_speed + "; displacement=" + displacement+ "; acceleration=" + c.m_acceleration + "; walk=" + c.m_walkSpeed + "; run=" + c.m_runSpeed+ "; airControl=" + c.m_airControl + "; kinematic=" + (body!=null && body.isKinematic)+ "; constraints=" + (body!=null?body.constraints.ToString():"missing")+ "; position=" + c.transform.position+ "; contacts=" + (probe!=null?probe.Summary():"not-captured")); } }
/// <summary>
/// Postfix on Character.GetSlideAngle: while a tamed creature carries a rider, any result below 75
/// is raised to 75; larger results and unridden or untamed creatures pass through unchanged.
/// </summary>
[HarmonyPatch(typeof(Character),"GetSlideAngle")] internal static class RiddenSlideAnglePatch0739{[HarmonyPostfix] internal static void Postfix(Character __instance,ref float __result){if(__instance!=null&&__instance.IsTamed()&&__instance.HaveRider()){if(__result<75f)__result=75f;}}}
/// <summary>
/// Runs before Sadle.Interact so the seat is repositioned before the player mounts. The character
/// comes from the saddle or, failing that, from its parent transform; untamed creatures and those
/// without a Tameable are left alone.
/// </summary>
[HarmonyPatch(typeof(Sadle),"Interact")] internal static class SaddleInteractSeatPatch0739 { [HarmonyPrefix] private static void Prefix(Sadle __instance) { if(__instance==null)return; var c=__instance.GetCharacter(); if(c==null&&__instance.transform.parent!=null)c=__instance.transform.parent.GetComponent<Character>(); if(c!=null&&c.IsTamed()) { var tame = c.GetComponent<Tameable>(); if(tame!=null){ BjornMount0739.AdjustSeat(tame,c); } } } }
/// <summary>
/// Polls a ridden mount every 0.5 s to log diagnostics and spot stalls. For 30 s after Begin it
/// logs a snapshot every 2 s. While the owning client rides and holds forward input, less than 0.05
/// units of horizontal movement per sample for 2 s triggers a Blocked warning, limited to one per
/// 30 s. It disables itself when the creature is gone, untamed or dead, when the rider leaves, or
/// after 30 s with no rider.
/// </summary>
public sealed class BjornMountSample0739 : MonoBehaviour
{
    /// <summary>
    /// Both getters are compiled once from expressions over Sadle's private m_speed and
    /// m_controlDir, so no reflection runs per sample; m_speed is converted to int, which Sample
    /// compares with 1 and 2.
    /// </summary>
    private static readonly Func<Sadle,int> Speed = BuildSpeedGetter();
    private static readonly Func<Sadle,Vector3> Direction = BuildDirectionGetter();
    private Character creature;
    private BaseAI ai;
    private Sadle saddle;
    private ZNetView view;
    private Rigidbody body;
    private MountContactProbe0739 probe;
    /// <summary>
    /// Sample returns at once before this time, which spaces its work 0.5 s apart whatever the
    /// frame rate.
    /// </summary>
    private float nextSample;
    /// <summary>
    /// If no rider has mounted by this time, 30 s after Begin, the sampler stops itself.
    /// </summary>
    private float deadline;
    /// <summary>
    /// Time of the first stalled sample in the current run, or -1 when the mount is not stalled.
    /// </summary>
    private float blockedSince=-1f;
    /// <summary>
    /// Starts at 0, so the first stall may warn as soon as it has lasted 2 s.
    /// </summary>
    private float nextWarning;
    /// <summary>
    /// Snapshots are logged and the contact probe is kept active only until this time.
    /// </summary>
    private float traceUntil;
    private float nextTrace;
    /// <summary>
    /// Once a ridden, owned sample has been seen, losing the rider stops the sampler immediately
    /// instead of waiting for the deadline.
    /// </summary>
    private bool hadRider;
    /// <summary>
    /// False until a position is recorded; until then snapshots report displacement -1 and no stall
    /// can be counted.
    /// </summary>
    private bool hasPosition;
    /// <summary>
    /// Keeps the Bjorn advice from being queued more than once per component instance.
    /// </summary>
    private bool advised;
    private Vector3 previous;

    private static Func<Sadle,int> BuildSpeedGetter(){ParameterExpression s=Expression.Parameter(typeof(Sadle),"s");return Expression.Lambda<Func<Sadle,int>>(Expression.Convert(Expression.Field(s,AccessTools.Field(typeof(Sadle),"m_speed")),typeof(int)),s).Compile();}
    private static Func<Sadle,Vector3> BuildDirectionGetter(){ParameterExpression s=Expression.Parameter(typeof(Sadle),"s");return Expression.Lambda<Func<Sadle,Vector3>>(Expression.Field(s,AccessTools.Field(typeof(Sadle),"m_controlDir")),s).Compile();}

    public void Begin(Character c,BaseAI a,Sadle seat,ZNetView net,Rigidbody rb,MountContactProbe0739 contacts)
    {
        // Ignoring a repeat call for the same creature, saddle and view keeps a later Configure
        // from resetting the trace window or stall timing.
        if(enabled&&ReferenceEquals(creature,c)&&ReferenceEquals(saddle,seat)&&ReferenceEquals(view,net))return;
        creature=c;ai=a;saddle=seat;view=net;body=rb;probe=contacts;
        // The trace window and the no-rider deadline both run 30 s from now; the first sample and
        // the first trace wait 0.5 s.
        nextSample=Time.time+0.5f;deadline=Time.time+30f;blockedSince=-1;traceUntil=Time.time+30f;nextTrace=nextSample;
        // Setting enabled is what lets Update run; Stop clears it again.
        hadRider=false;hasPosition=false;enabled=true;
    }
    /// <summary>
    /// Sample is public and takes the time as a parameter, so it can also be driven from outside
    /// Update.
    /// </summary>
    private void Update(){Sample(Time.time);}
    public void Sample(float now)
    {
        if(now<nextSample)return;
        nextSample=now+0.5f;
        // Any missing or destroyed reference, an invalid view, or a creature that is untamed or
        // dead ends sampling until Begin enables it again.
        if(!creature||!ai||!saddle||!view||!view.IsValid()||!creature.IsTamed()||creature.IsDead()){Stop();return;}
        bool ridden=saddle.HaveValidUser();
        // owner requires a rider, network ownership of the creature, and the local player
        // controlling this exact saddle; only then does the probe collect contacts.
        bool owner=ridden&&view.IsOwner()&&Player.m_localPlayer&&ReferenceEquals(Player.m_localPlayer.GetDoodadController(),saddle);
        if(probe)probe.SetActive(owner&&now<traceUntil);
        Vector3 position=creature.transform.position;
        // Vertical change is dropped so falling or climbing does not count as progress. Example:
        // 0.03 units of horizontal movement gives sqrMagnitude 0.0009, below the 0.0025 stall
        // threshold (0.05 units).
        Vector3 delta=position-previous;delta.y=0;
        int input=Speed(saddle);
        if(now<traceUntil&&now>=nextTrace)
        {
            // Displacement is -1 until a previous position exists; the phase label records only
            // whether the saddle has a user.
            BjornMount0739.Snapshot(creature,ai,body,saddle,view,input,Direction(saddle),hasPosition?Mathf.Sqrt(delta.sqrMagnitude):-1,
                ridden?"riding":"waiting",probe);
            nextTrace=now+2f;
        }
        // Without a rider or without ownership, the sampler stops if a rider was seen earlier or
        // the deadline has passed; otherwise it clears position and stall state so a later mount
        // starts fresh.
        if(!ridden||!view.IsOwner())
        {
            if(hadRider||now>=deadline)Stop();
            hasPosition=false;blockedSince=-1;
            return;
        }
        hadRider=true;
        // The advice is queued only for Bjorn and only on the client of the local rider; the
        // prefab hash is recomputed on each call.
        if(!advised&&view.GetZDO().GetPrefab()==StringExtensionMethods.GetStableHashCode("Bjorn")&&Player.m_localPlayer&&ReferenceEquals(Player.m_localPlayer.GetDoodadController(),saddle)){BjornMount0739.Advice();advised=true;}
        bool commandedForward=input==1||input==2;
        // A stall needs a stored position, forward input and less than 0.05 units of horizontal
        // movement since the last sample; any other sample clears blockedSince.
        if(hasPosition&&commandedForward&&delta.sqrMagnitude<0.0025f)
        {
            if(blockedSince<0)blockedSince=now;
            // Example: the first stalled sample is at t=10, and samples follow at 10.5, 11, 11.5
            // and 12; the warning fires at t=12 and cannot fire again before t=42.
            if(now-blockedSince>=2f&&now>=nextWarning)
            {
                BjornMount0739.Blocked(creature,ai,body,input);
                nextWarning=now+30f;
            }
        }
        else blockedSince=-1;
        // previous changes only on ridden, owned samples, so while riding delta spans one 0.5 s
        // interval.
        previous=position;hasPosition=true;
    }
    /// <summary>
    /// Stop also deactivates the probe and clears its stored contacts; OnDisable and OnDestroy call
    /// it, so the probe is switched off with the sampler.
    /// </summary>
    private void Stop(){if(probe)probe.SetActive(false);enabled=false;}
    private void OnDisable(){Stop();}
    private void OnDestroy(){Stop();}
}
/// <summary>
/// While active, stores up to 12 collision contacts on the creature, starting a new set at most
/// every 0.5 s of physics time, so Summary can report what the mount is touching.
/// </summary>
public sealed class MountContactProbe0739 : MonoBehaviour
{
    /// <summary>
    /// captureAt marks the physics step the current set belongs to; nextCapture is the earliest
    /// time a new set may start.
    /// </summary>
    private readonly ContactPoint[] contacts=new ContactPoint[12];private int count;private float captureAt=-1,nextCapture;private bool active;
    /// <summary>
    /// Deactivating clears the stored contacts and both timers, so a later activation starts empty
    /// and can capture at once.
    /// </summary>
    public void SetActive(bool value){active=value;if(!value){for(int i=0;i<count;i++)contacts[i]=default;count=0;captureAt=-1;nextCapture=0;}}
    private void OnCollisionEnter(Collision collision){Capture(collision);}private void OnCollisionStay(Collision collision){Capture(collision);}
    public void Capture(Collision collision)
    {
        if(!active||collision==null)return;
        float now=Time.fixedTime;
        // All callbacks within one physics step append to the same set. The first callback of a
        // later step starts a new set only if 0.5 s have passed since the last one began;
        // otherwise that step is ignored and the older set kept.
        if(now!=captureAt){if(now<nextCapture)return;for(int i=0;i<count;i++)contacts[i]=default;count=0;captureAt=now;nextCapture=now+0.5f;}
        int source=collision.contactCount;
        // Contacts beyond the 12 slots are dropped until the next set begins.
        for(int i=0;i<source&&count<contacts.Length;i++)contacts[count++]=collision.GetContact(i);
    }
    public string Summary()
    {
        // With no contacts the summary is a fixed marker rather than an empty string.
        if(count==0)return "none-recorded";
        StringBuilder text=new StringBuilder();
        for(int i=0;i<count;i++)
        {
            // Contacts whose other collider has since been destroyed are skipped, so the summary
            // can still be empty when count is nonzero.
            var contact=contacts[i];var other=contact.otherCollider;if(!other)continue;
            if(text.Length>0)text.Append(" | ");
            text.Append(other.gameObject.name).Append('/').Append(other.GetType().Name).Append(" layer=").Append(other.gameObject.layer)
                .Append(" body=").Append(other.attachedRigidbody?other.attachedRigidbody.gameObject.name:"static")
                .Append(" normal=").Append(contact.normal).Append(" separation=").Append(contact.separation);
        }
        return text.ToString();
    }
}
}
