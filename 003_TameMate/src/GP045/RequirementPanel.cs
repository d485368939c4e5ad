/*
 * Builds the Spanish requirement lines shown for a creature and caches them per creature and
 * player. Describe maps nullable facts to lines, where null means a condition could not be
 * determined. The cache's Observe tells the caller when to query again, at most once per 1000 ms,
 * Publish stores the described result, and Read returns it only while Observe keeps being called.
 */
using System;using System.Collections.Generic;using System.Text.RegularExpressions;
namespace GP045 { public enum RequirementKind { Pending, Temporary, Excluded, Unknown }
 public sealed class RequirementLine { public readonly RequirementKind Kind; public readonly string Text; public RequirementLine(RequirementKind kind,string text){Kind=kind;Text=text;} }
 public sealed class RequirementFacts { public bool? Enabled,Blocked,Peaceful,Cooling,NativeAllowed,Trophy,Authority; public string NativeReason,TrophyName,CooldownText; }
 public static class RequirementPanel { public static readonly RequirementLine[] Empty=new RequirementLine[0]; static readonly Regex tags=new Regex("<[^>]*>");
  /// <summary>
  /// Removes anything between angle brackets and all carriage returns, so
  /// "&lt;b&gt;Trofeo&lt;/b&gt;" becomes "Trofeo"; blank input gives an empty string.
  /// </summary>
  public static string Plain(string text) { return String.IsNullOrWhiteSpace(text)?"":tags.Replace(text,"").Replace("\r","").Trim(); }
  /// <summary>
  /// Native and trophy lines are skipped for blocked or peaceful creatures. A native denial adds a
  /// second line because it reports only the first blocking condition. The last line is added when
  /// any of the five base facts is null, or when native or trophy facts are missing for a creature
  /// that is neither blocked nor peaceful.
  /// </summary>
  public static RequirementLine[] Describe(RequirementFacts f) { if(f==null) return new[]{new RequirementLine(RequirementKind.Unknown,"No pudo determinarse el detalle de los requisitos.")}; var rows=new List<RequirementLine>(8); if(f.Enabled==false) rows.Add(new RequirementLine(RequirementKind.Excluded,"Domesticación universal desactivada en la configuración.")); if(f.Blocked==true) rows.Add(new RequirementLine(RequirementKind.Excluded,"Los jefes de BiomeLords no se pueden domesticar.")); if(f.Authority==false) rows.Add(new RequirementLine(RequirementKind.Temporary,"Sin autoridad local válida para este encuentro.")); if(f.Cooling==true) rows.Add(new RequirementLine(RequirementKind.Temporary,String.IsNullOrEmpty(f.CooldownText)?"Cooldown de domesticación activo.":f.CooldownText)); if(f.Blocked!=true && f.Peaceful!=true) { if(f.NativeAllowed==false) { string n=Plain(f.NativeReason); rows.Add(new RequirementLine(n.Length==0?RequirementKind.Unknown:RequirementKind.Pending,n.Length==0?"El núcleo denegó la domesticación sin indicar el motivo.":n)); rows.Add(new RequirementLine(RequirementKind.Unknown,"El núcleo informa el primer bloqueo; otros requisitos no pudieron determinarse.")); } if(f.Trophy==false) { string t=Plain(f.TrophyName); rows.Add(new RequirementLine(t.Length==0?RequirementKind.Unknown:RequirementKind.Pending,t.Length==0?"Trofeo no validado; el núcleo no identificó el objeto requerido.":"Falta el trofeo: "+t)); } } if(!(f.Enabled.HasValue && f.Blocked.HasValue && f.Peaceful.HasValue && f.Cooling.HasValue && f.Authority.HasValue && ((f.Blocked==true) || f.Peaceful==true || (f.NativeAllowed.HasValue && f.Trophy.HasValue)))) rows.Add(new RequirementLine(RequirementKind.Unknown,"Consulta incompleta: no pudo determinarse alguna condición.")); return rows.Count==0?Empty:rows.ToArray(); }
 }
 public sealed class RequirementPanelCache { object target,actor; RequirementLine[] lines=RequirementPanel.Empty; long seen,nextQuery;
  /// <summary>
  /// A different creature or player, compared by reference, discards cached lines and allows an
  /// immediate query.
  /// </summary>
  public bool Observe(object creature,object player,long now) { if(creature==null || player==null) return false; if(!Object.ReferenceEquals(target,creature) || !Object.ReferenceEquals(actor,player)) { target=creature; actor=player; lines=RequirementPanel.Empty; nextQuery=0; } seen=now; if(now<nextQuery) return false; nextQuery=now+1000; return true; }
  public void Publish(RequirementFacts facts) { lines=RequirementPanel.Describe(facts); }
  public void Invalidate() { nextQuery=0; }
  /// <summary>
  /// Lines expire 500 ms after the last Observe, and a time earlier than that call also yields
  /// none.
  /// </summary>
  public RequirementLine[] Read(long now) { return(now<seen || now-seen>500)?RequirementPanel.Empty:lines; }
  public void Clear() { target=actor=null; lines=RequirementPanel.Empty; nextQuery=0; }
  public static bool CanDraw(bool active,bool notices,bool indicators,bool criticalBanner) { return active && notices && indicators && !criticalBanner; }
 }
}
