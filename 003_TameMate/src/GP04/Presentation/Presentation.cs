/*
 * Turns a stream of encounter phase notices into screen and sound output. Consume filters each
 * notice by scope, sequence, transition and current phase, has the INoticeAuthority verify it,
 * then updates the phase, indicator line, progress fraction and a timed banner. Read builds a
 * DisplayFrame from that state whenever it is polled with a monotonic clock. Banner changes can
 * raise SoundRequested, and OriginalTones synthesizes a sample buffer for each SoundCue.
 */
using System;
using System.Globalization;
namespace GP04.Presentation {
 public enum NoticeKind { Started, Progress, CombatEnabled, Resolving, Rejected, Cooldown, Restarted, Confirmed, RetryAvailable, Ended }
 public enum DisplayPhase { None, Survival, Combat, Resolution, Rejection, Cooldown, Completed, Ended }
 public enum VisualStyle { Neutral, Warning, Combat, Pending, Rejection, Cooldown, Restart, Success }
 public enum SoundCue { None, Warning, CombatReady, Fanfare, Rejected, Restart }
 /// <summary>
 /// Sequence must rise with every accepted notice; Transition must rise for every non-Progress
 /// notice and must equal the current one for Progress.
 /// </summary>
 public struct PhaseNotice { public string Scope; public long Sequence, Transition; public NoticeKind Kind; public long ActiveMilliseconds, RequiredMilliseconds, CooldownRemaining; public bool CooldownKnown; }
 public struct DisplayFrame { public string Banner, Indicator, Title, Body; public float Progress; public bool HasProgress; public VisualStyle Style; public DisplayPhase Phase; }
 public struct SoundRequest { public SoundCue Cue; public float Volume; }
 public interface INoticeAuthority { bool Verify(PhaseNotice notice); }
 /// <summary>Consumes verified phase notices and projects them into display frames and sound requests.</summary>
 public sealed class PhasePresenter : IDisposable {
  string scope, banner="", indicator="", title="", body="";
  INoticeAuthority authority; PresentationOptions options;
  /// <summary>
  /// sequence and transition hold the last accepted values; clock is the time of the last accepted
  /// notice and never moves backwards; bannerUntil is when the current banner stops showing.
  /// </summary>
  long sequence, transition, clock, bannerUntil;
  float progress;
  /// <summary>
  /// consuming stops a notice from being handled while another is in progress, for example if
  /// Verify calls back into Consume.
  /// </summary>
  bool disposed, consuming;
  DisplayPhase phase=DisplayPhase.None; VisualStyle style=VisualStyle.Neutral;
  public event Action<SoundRequest> SoundRequested;
  public int ObserverFailures { get; private set; }
  public PhasePresenter(string encounterScope, INoticeAuthority verifier, PresentationOptions configuration) { if(String.IsNullOrWhiteSpace(encounterScope) || verifier==null || configuration==null) throw new ArgumentException("presentation binding"); scope=encounterScope; authority=verifier; options=configuration; }
  public bool Consume(PhaseNotice e, long monotonicMilliseconds) {
   // Cheap rejections come before Verify: another scope, an old or repeated sequence, a clock that
   // went backwards, an undefined kind or negative times return false without touching state.
   if(disposed || consuming || monotonicMilliseconds<clock || e.Scope!=scope || e.Sequence<=sequence || (int)e.Kind<0 || (int)e.Kind>9 || e.ActiveMilliseconds<0 || e.CooldownRemaining<0) return false;
   // Disposal is rechecked because Verify runs outside code; once Completed or Ended is shown,
   // every further notice is refused.
   consuming=true; try { if(!authority.Verify(e) || disposed) return false; if(phase==DisplayPhase.Completed || phase==DisplayPhase.Ended) return false;
    // Progress only refines the current transition and is accepted only in Survival or Cooldown;
    // in Survival it needs a positive required time for the fraction.
    if(e.Kind==NoticeKind.Progress) { if(e.Transition!=transition || (phase!=DisplayPhase.Survival && phase!=DisplayPhase.Cooldown) || (phase==DisplayPhase.Survival && e.RequiredMilliseconds<=0)) return false; }
    if(e.Kind!=NoticeKind.Progress && e.Transition<=transition) return false;
    if(e.Kind==NoticeKind.Started || e.Kind==NoticeKind.Restarted) { if(e.RequiredMilliseconds<=0) return false; }
    // Sequence and clock are committed before the switch, so a notice that throws later still uses
    // up its sequence number.
    sequence=e.Sequence; clock=monotonicMilliseconds; DisplayPhase next=Project(e.Kind); bool changed=next!=phase;
    // Progress leaves phase and transition unchanged; in Cooldown it refreshes only the
    // remaining-time text and keeps the old progress.
    if(e.Kind==NoticeKind.Progress) { indicator=phase==DisplayPhase.Cooldown?Cooldown(e):Survival(e); if(phase==DisplayPhase.Survival) progress=Fraction(e); return true; }
    transition=e.Transition; phase=next; progress=Fraction(e); bool es=options.English;
    switch(e.Kind) {
     case NoticeKind.Started: indicator=Survival(e); if(changed) Announce(es?"HOLD OUT!\nSurvive without attacking.":"¡RESISTE!\nSobrevive sin atacar.",VisualStyle.Warning,SoundCue.Warning); break;
     case NoticeKind.Restarted: indicator=Survival(e); Announce(es?"CHALLENGE RESTARTED\nSurvive without attacking.":"DESAFÍO REINICIADO\nSobrevive sin atacar.",VisualStyle.Restart,SoundCue.Restart); break;
     case NoticeKind.CombatEnabled: indicator=es?"Phase 2 · Combat Taming":"Fase 2 · Combate de domesticación"; AnnounceOnce(changed,es?"COMBAT ENABLED!\nYou can now attempt to tame.":"¡COMBATE HABILITADO!\nAhora puedes intentar domesticar.",VisualStyle.Combat,SoundCue.CombatReady); break;
     case NoticeKind.Resolving: indicator=es?"Phase 3 · Resolving Taming":"Fase 3 · Resolviendo domesticación"; if(changed) style=VisualStyle.Pending; break;
     case NoticeKind.Rejected: indicator=Cooldown(e); AnnounceOnce(changed,es?"TAMING REJECTED!\nCREATURE ENRAGED\nWAIT FOR COOLDOWN BEFORE RETRYING":"¡DOMA RECHAZADA!\nCRIATURA EN FURIA\nESPERA EL COOLDOWN ANTES DE VOLVER A INTENTARLO",VisualStyle.Rejection,SoundCue.Rejected); break;
     case NoticeKind.Cooldown: indicator=Cooldown(e); break;
     case NoticeKind.RetryAvailable: indicator=es?"Phase 2 · Combat Taming":"Fase 2 · Combate de domesticación"; Announce(es?"COOLDOWN FINISHED\nYou can attempt to tame again.":"COOLDOWN FINALIZADO\nPuedes volver a intentar domesticar.",VisualStyle.Combat,SoundCue.None); break;
     case NoticeKind.Confirmed: indicator=""; AnnounceOnce(changed,es?"TAMING COMPLETE!":"¡DOMESTICACIÓN COMPLETADA!",VisualStyle.Success,SoundCue.Fanfare); break;
     case NoticeKind.Ended: banner=""; indicator=""; style=VisualStyle.Neutral; break;
    }
    // Exceptions from Verify or text building are counted and reported as a rejected notice;
    // consuming is cleared on every exit so later notices can proceed.
    return true; } catch { ObserverFailures++; return false; } finally { consuming=false; }
  }
  static string Seconds(long ms) { return(ms/1000m).ToString("0.0",CultureInfo.InvariantCulture); }
  /// <summary>
  /// Clamped to 1 once active time reaches the requirement: 4500 of 10000 gives 0.45, and 12000 of
  /// 10000 gives 1.
  /// </summary>
  static float Fraction(PhaseNotice e) { return e.RequiredMilliseconds>0 ? (float)Math.Min(1d,(double)e.ActiveMilliseconds/e.RequiredMilliseconds) : 0f; }
  string Cooldown(PhaseNotice e) { return(options.English?"TAMING ON COOLDOWN":"DOMA EN ESPERA")+(e.CooldownKnown?" · "+Seconds(e.CooldownRemaining)+" s":""); }
  /// <summary>
  /// Caps the shown elapsed time at the requirement, so 4500 of 10000 reads "4.5 / 10.0 s" and
  /// 12000 of 10000 reads "10.0 / 10.0 s".
  /// </summary>
  string Survival(PhaseNotice e) { return(options.English?"Phase 1 · Hold out ":"Fase 1 · Resiste ")+Seconds(Math.Min(e.ActiveMilliseconds,e.RequiredMilliseconds))+" / "+Seconds(e.RequiredMilliseconds)+" s"; }
  static DisplayPhase Project(NoticeKind kind) { switch(kind) { case NoticeKind.Started: case NoticeKind.Progress: case NoticeKind.Restarted: return DisplayPhase.Survival; case NoticeKind.CombatEnabled: case NoticeKind.RetryAvailable: return DisplayPhase.Combat; case NoticeKind.Resolving: return DisplayPhase.Resolution; case NoticeKind.Rejected: return DisplayPhase.Rejection; case NoticeKind.Cooldown: return DisplayPhase.Cooldown; case NoticeKind.Confirmed: return DisplayPhase.Completed; default: return DisplayPhase.Ended; } }
  void AnnounceOnce(bool changed, string text, VisualStyle color, SoundCue sound) { if(changed) Announce(text,color,sound); }
  /// <summary>
  /// Rejection banners last 2500 ms and others 2000, with the end time saturating at long.MaxValue.
  /// Text before the first newline becomes the title and the rest the body. Each subscriber is
  /// invoked separately, so one that throws does not stop the others.
  /// </summary>
  void Announce(string text, VisualStyle color, SoundCue cue) { long duration=cue==SoundCue.Rejected?2500:2000; banner=text; style=color; bannerUntil=clock>long.MaxValue-duration?long.MaxValue:clock+duration; int line=text.IndexOf('\n'); title=line<0?text:text.Substring(0,line); body=line<0?"":text.Substring(line+1); if(cue==SoundCue.None || !options.SoundsEnabled || options.Volume<=0) return; var observers=SoundRequested; if(observers==null) return; foreach(Delegate item in observers.GetInvocationList()) { try { ((Action<SoundRequest>)item)(new SoundRequest{Cue=cue,Volume=options.Volume}); } catch { ObserverFailures++; } } }
  /// <summary>
  /// Using the later of the stored clock and the given time keeps a backwards clock from reviving
  /// an expired banner; the indicator does not depend on banner expiry.
  /// </summary>
  public DisplayFrame Read(long monotonicMilliseconds) { long now=Math.Max(clock,monotonicMilliseconds); bool active=!disposed && options.NoticesVisible && now<bannerUntil; return new DisplayFrame {Phase=phase,Style=style,Title=active?title:"",Body=active?body:"",Progress=progress,HasProgress=phase==DisplayPhase.Survival,Banner=active?banner:"",Indicator=!disposed && options.IndicatorVisible?indicator:""}; }
  /// <summary>
  /// After this, Consume always fails and Read returns empty text, while phase and progress stay
  /// readable.
  /// </summary>
  public void Dispose() { disposed=true; banner=indicator=""; SoundRequested=null; }
 }
 /// <summary>
 /// Each tone lasts 0.30 s, 6615 samples at 22050 Hz, under a squared sine envelope that starts and
 /// ends at zero and peaks at 0.22. Tones are placed end to end, so the four-tone fanfare gives
 /// 26460 samples. Unlisted cues return an empty array.
 /// </summary>
 public static class OriginalTones { public const int SampleRate=22050; public static float[] Create(SoundCue cue) { double[] f; switch(cue) { case SoundCue.Warning: f=new[]{660d,440d}; break; case SoundCue.CombatReady: f=new[]{523.25,783.99}; break; case SoundCue.Fanfare: f=new[]{523.25,659.25,783.99,1046.50}; break; case SoundCue.Rejected: f=new[]{880d,554d,220d}; break; case SoundCue.Restart: f=new[]{330d,392d}; break; default: return new float[0]; } int n=(int)Math.Round(SampleRate*0.30); float[] samples=new float[n*f.Length]; for(int i=0;i<f.Length;i++) for(int j=0;j<n;j++) { double w=Math.Sin(Math.PI*j/(n-1)); samples[i*n+j]=(float)(0.22*w*w*Math.Sin(2*Math.PI*f[i]*j/SampleRate)); } return samples; } }
}
