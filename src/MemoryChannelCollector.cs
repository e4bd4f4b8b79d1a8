/*
 * Summarises the installed memory modules reported by WMI Win32_PhysicalMemory into a few
 * aggregates: the module count, an arrangement label, whether SMBIOS memory types differ, and
 * whether the configured clock is below the rated speed. Collect folds the modules one by one and
 * hands the totals to FromValues, which validates them. Any failure becomes an Unknown snapshot.
 * MemoryChannelRule.Evaluate turns the snapshot into a "memory_channel" result. Only BelowRated
 * can raise attention; Mixed is reported as evidence only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading;
namespace Lordalix.PcDiagnostics.Engine {
/// <summary>
/// Mixed and BelowRated stay null in Unknown snapshots. In the shown code, Readable is set true
/// only through FromValues, which requires both of them to have values.
/// </summary>
internal sealed class MemoryChannelSnapshot { public bool Readable; public int Modules; public string Arrangement; public bool? Mixed; public bool? BelowRated; public string Limitation; public static MemoryChannelSnapshot Unknown(string limitation){return new MemoryChannelSnapshot{Readable=false,Limitation=limitation};} }
internal static class MemoryChannelCollector {
 /// <summary>
 /// More than this many modules makes the whole snapshot Unknown rather than a partial count.
 /// FromValues enforces the same upper bound.
 /// </summary>
 private const int Cap=8;
 internal static MemoryChannelSnapshot Collect(CancellationToken token){
  if(token.IsCancellationRequested) return MemoryChannelSnapshot.Unknown("Memory collection was cancelled.");
  // The searcher and the result collection are disposed by the using blocks. Each ManagementObject
  // is disposed inside the loop.
  try { using(var search=new ManagementObjectSearcher(@"root\CIMV2","SELECT DeviceLocator,ConfiguredClockSpeed,Speed,SMBIOSMemoryType,Capacity,Manufacturer,PartNumber FROM Win32_PhysicalMemory"))
   using(var modules=search.Get()) { int count=0; int? rated=null,configured=null; bool mixed=false; string first=null;
   // count is incremented before the comparison, so the ninth module triggers the limit. That
   // module is disposed before returning. Cancellation is checked once per module.
   foreach(ManagementObject m in modules) { if(++count>Cap){m.Dispose();return MemoryChannelSnapshot.Unknown("Memory inventory exceeded the bounded limit.");} token.ThrowIfCancellationRequested();
    // Rated and configured speeds each keep their own minimum across modules. For example, rated
    // speeds 3200 and 2933 with configured speeds of 2666 on both give rated 2933 and configured
    // 2666, so BelowRated is true.
    int? r=ToInt(m["Speed"]),c=ToInt(m["ConfiguredClockSpeed"]); if(r.HasValue)rated=rated.HasValue?Math.Min(rated.Value,r.Value):r.Value; if(c.HasValue)configured=configured.HasValue?Math.Min(configured.Value,c.Value):c.Value;
    // Each module's type string is compared with the first module's type. Any difference marks the
    // set as mixed.
    string type=Convert.ToString(m["SMBIOSMemoryType"],CultureInfo.InvariantCulture); if(first==null)first=type; else if(!string.Equals(first,type,StringComparison.OrdinalIgnoreCase))mixed=true; m.Dispose(); }
   if(count==0)return MemoryChannelSnapshot.Unknown("No complete memory modules were returned.");
   // Arrangement is "Unknown" for odd counts above one, e.g. 3 modules; 2, 4, 6 or 8 give
   // "MultiModule". When either speed was never reported, FromValues makes the snapshot Unknown.
   return FromValues(true,count,count==1?"SingleModule":(count%2==0?"MultiModule":"Unknown"),mixed,rated.HasValue&&configured.HasValue?(bool?)(configured.Value<rated.Value):null); }
  } catch(OperationCanceledException){return MemoryChannelSnapshot.Unknown("Memory collection was cancelled.");} catch(Exception){return MemoryChannelSnapshot.Unknown("Physical-memory evidence could not be read.");}
 }
 /// <summary>
 /// A missing or unconvertible value becomes null, so it drops out of the minimums instead of
 /// failing the collection.
 /// </summary>
 private static int? ToInt(object v){try{return v==null?(int?)null:Convert.ToInt32(v,CultureInfo.InvariantCulture);}catch{return null;}}
 /// <summary>
 /// Requires both Mixed and BelowRated to be known; Collect's modules come through here too.
 /// </summary>
 internal static MemoryChannelSnapshot FromValues(bool readable,int modules,string arrangement,bool? mixed,bool? below){ if(!readable||modules<1||modules>Cap||string.IsNullOrWhiteSpace(arrangement)||!mixed.HasValue||!below.HasValue)return MemoryChannelSnapshot.Unknown("Memory evidence was incomplete."); return new MemoryChannelSnapshot{Readable=true,Modules=modules,Arrangement=arrangement,Mixed=mixed,BelowRated=below,Limitation="Only aggregate memory-channel evidence was retained; module identity and capacities were not exported."}; }
}
/// <summary>
/// An unreadable or null snapshot yields could_not_check. BelowRated gives attention with low
/// severity; otherwise the result is healthy whatever the Mixed or Arrangement values are.
/// Arrangement is passed into the evidence unchanged.
/// </summary>
internal static class MemoryChannelRule { internal static EssentialCheckResult Evaluate(DateTime at,MemoryChannelSnapshot s){ string t=at.ToUniversalTime().ToString("o",CultureInfo.InvariantCulture); var ev=new List<EssentialEvidence>(); if(s==null||!s.Readable){ev.Add(new EssentialEvidence{label="Disponibilidade da evidência",value="Unknown",source="Read-only Win32_PhysicalMemory aggregate"});return Result(t,"could_not_check","information","unknown","A configuração dos canais de memória não pôde ser verificada","A evidência ficou desconhecida ou incompleta.",s==null?"No evidence.":s.Limitation,"Nenhuma alteração foi feita.",ev);} ev.Add(new EssentialEvidence{label="Módulos avaliados",value=s.Modules.ToString(CultureInfo.InvariantCulture),source="Read-only Win32_PhysicalMemory aggregate"});ev.Add(new EssentialEvidence{label="Arranjo agregado",value=s.Arrangement,source="Read-only memory-channel interpretation"});ev.Add(new EssentialEvidence{label="Módulos mistos",value=s.Mixed.Value?"Yes":"No",source="Read-only aggregate comparison"});ev.Add(new EssentialEvidence{label="Velocidade configurada abaixo da nominal",value=s.BelowRated.Value?"Yes":"No",source="Read-only aggregate comparison"}); if(s.BelowRated.Value)return Result(t,"attention","low","confirmed","A memória está configurada abaixo da velocidade nominal","A velocidade configurada ficou abaixo da menor velocidade nominal observada.",s.Limitation,"Revê a configuração da memória apenas se isto não for intencional.",ev); return Result(t,"healthy","healthy","confirmed","A configuração agregada da memória está legível","Não foi observada velocidade configurada abaixo da nominal.",s.Limitation,"Nenhuma alteração é recomendada.",ev);} private static EssentialCheckResult Result(string timestamp,string outcome,string severity,string confidence,string title,string summary,string limitation,string action,List<EssentialEvidence> evidence){return new EssentialCheckResult{id="memory_channel",area="hardware",outcome=outcome,severity=severity,confidence=confidence,title=title,summary=summary,limitation=limitation,recommendedAction=action,observedAtUtc=timestamp,evidence=evidence};} }
}
