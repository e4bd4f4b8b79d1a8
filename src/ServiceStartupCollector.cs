/*
 * Counts Win32 services that start automatically, how many of those are delayed, and how many
 * delayed ones run an executable outside the Windows directory, using the Services key under HKLM.
 * Collect opens the key and streams lazy observations from ReadEntries into FromObservations.
 * FromObservations validates each entry and counts it, calling IsWindowsExecutable to resolve
 * ImagePath for delayed services. A malformed entry, an exceeded limit, cancellation or a read
 * failure collapses the result to an Unknown snapshot, never to partial counts.
 * ServiceStartupRule.Evaluate then raises attention only when both delayed-service thresholds are
 * met.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
namespace Lordalix.PcDiagnostics.Engine {
internal sealed class ServiceStartupSnapshot { public bool Readable; public int Automatic; public int Delayed; public int ThirdPartyDelayed; public string Limitation; public static ServiceStartupSnapshot Unknown(string limitation){return new ServiceStartupSnapshot{Readable=false,Limitation=limitation};} }
/// <summary>
/// Registry values are kept as object so that FromObservations can check their types itself.
/// ImagePath is null when the value is absent or is not a string.
/// </summary>
internal sealed class ServiceStartupObservation { public object Type; public object Start; public object DelayedAutostart; public string ImagePath; }
internal static class ServiceStartupCollector {
 /// <summary>
 /// Also serves as the maximum ImagePath length accepted by IsWindowsExecutable.
 /// </summary>
 internal const int MaximumRegistryEntries = 4096;
 /// <summary>
 /// Caps Win32 services only, not every subkey. It is also the upper bound for Automatic in
 /// FromValues.
 /// </summary>
 internal const int MaximumServices = 512;
 private const string EvidenceScope = "Only aggregate Win32 service Start/DelayedAutostart counts and executable locations were evaluated; names and paths were not exported. An executable outside Windows does not identify its publisher.";
 internal static ServiceStartupSnapshot Collect(CancellationToken token){
  if(token.IsCancellationRequested) return ServiceStartupSnapshot.Unknown("Service startup collection was cancelled.");
  try{
   using(RegistryKey root=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services",false)){
    if(root==null) return ServiceStartupSnapshot.Unknown("Service registry could not be read.");
    // The subkey count is checked before any subkey is opened. FromObservations checks it again as
    // it counts entries.
    string[] names=root.GetSubKeyNames(); if(names.Length>MaximumRegistryEntries) return ServiceStartupSnapshot.Unknown("Service registry inventory exceeded the bounded limit.");
    // ReadEntries is a lazy iterator, so the subkeys are opened during FromObservations' loop.
    // This call must stay inside the using; otherwise the reads would run against a disposed root.
    // Exceptions thrown by the iterator reach the catch blocks below.
    return FromObservations(ReadEntries(root,names,token),Environment.GetFolderPath(Environment.SpecialFolder.Windows),token);
   }
  }catch(OperationCanceledException){return ServiceStartupSnapshot.Unknown("Service startup collection was cancelled.");}catch(Exception){return ServiceStartupSnapshot.Unknown("Service startup registry could not be read.");}
 }
 /// <summary>
 /// A subkey that cannot be opened yields null, which FromObservations treats as incomplete
 /// evidence. Each subkey is disposed when the iterator resumes, after its values have already been
 /// copied out.
 /// </summary>
 private static IEnumerable<ServiceStartupObservation> ReadEntries(RegistryKey root,string[] names,CancellationToken token){
  foreach(string name in names){ token.ThrowIfCancellationRequested(); using(RegistryKey key=root.OpenSubKey(name,false)){ if(key==null){ yield return null; continue; }
   yield return new ServiceStartupObservation{Type=key.GetValue("Type"),Start=key.GetValue("Start"),DelayedAutostart=key.GetValue("DelayedAutostart"),ImagePath=key.GetValue("ImagePath") as string};
  }}
 }
 internal static ServiceStartupSnapshot FromObservations(IEnumerable<ServiceStartupObservation> entries,string windowsDirectory,CancellationToken token){
  if(entries==null) return ServiceStartupSnapshot.Unknown("Service startup evidence was incomplete.");
  // seen counts every entry, while services counts only entries whose type marks them as Win32
  // services.
  int seen=0,services=0,automatic=0,delayed=0,thirdParty=0;
  foreach(ServiceStartupObservation entry in entries){ if(token.IsCancellationRequested) return ServiceStartupSnapshot.Unknown("Service startup collection was cancelled."); if(++seen>MaximumRegistryEntries) return ServiceStartupSnapshot.Unknown("Service registry inventory exceeded the bounded limit.");
   // An entry with neither Type nor Start is skipped without being counted or rejected.
   if(entry==null) return ServiceStartupSnapshot.Unknown("Service startup evidence was incomplete."); if(entry.Type==null&&entry.Start==null)continue;
   // Type must be a boxed int, which is what a DWORD value reads as. kind keeps bits 0x30: 0x10 or
   // 0x20 mark Win32 services, so 0x110 still gives kind 0x10.
   if(!(entry.Type is int)) return ServiceStartupSnapshot.Unknown("Service type evidence was incomplete."); int type=(int)entry.Type,kind=type&0x30;
   // Both bits set (kind 0x30) or a negative type rejects the whole inventory.
   if(type<0 || kind==0x30) return ServiceStartupSnapshot.Unknown("Service type evidence was incomplete."); if(kind==0)continue; // device drivers are outside this bounded service scope
   // This cap is counted before Start is validated, so a service with an invalid Start still uses
   // up a slot before the inventory is rejected.
   if(++services>MaximumServices) return ServiceStartupSnapshot.Unknown("Win32 service inventory exceeded the bounded limit.");
   // Start must be an int from 0 to 4. Only 2, automatic start, goes on to be counted.
   if(!(entry.Start is int) || (int)entry.Start<0 || (int)entry.Start>4) return ServiceStartupSnapshot.Unknown("Service startup evidence was incomplete."); if((int)entry.Start!=2)continue;
   // An absent DelayedAutostart means automatic but not delayed. A present value must be 0 or 1.
   // For delayed services, an image location that cannot be determined makes the whole snapshot
   // Unknown. For example, 25 automatic, 22 delayed and 12 outside Windows later yields attention.
   automatic++; if(entry.DelayedAutostart!=null){ if(!(entry.DelayedAutostart is int) || ((int)entry.DelayedAutostart!=0 && (int)entry.DelayedAutostart!=1)) return ServiceStartupSnapshot.Unknown("Delayed service startup evidence was incomplete."); if((int)entry.DelayedAutostart!=0){ delayed++; bool? windows=IsWindowsExecutable(entry.ImagePath,windowsDirectory); if(windows==null)return ServiceStartupSnapshot.Unknown("Delayed service executable location was incomplete.");if(!windows.Value)thirdParty++; } }
  }
  // FromValues re-checks the ordering thirdParty ≤ delayed ≤ automatic ≤ MaximumServices.
  return FromValues(true,automatic,delayed,thirdParty);
 }
 /// <summary>
 /// Returns true when the resolved executable lies under windowsDirectory, false when it lies
 /// elsewhere, and null when no rooted path can be derived.
 /// </summary>
 internal static bool? IsWindowsExecutable(string imagePath,string windowsDirectory){
  if(string.IsNullOrWhiteSpace(imagePath)||string.IsNullOrWhiteSpace(windowsDirectory)||imagePath.Length>MaximumRegistryEntries) return null;
  try{ string value=Environment.ExpandEnvironmentVariables(imagePath).Trim();
   // A quoted path is cut at its closing quote; a missing closing quote gives null. An unquoted
   // path is cut after its first ".exe", which must end the string or be followed by whitespace.
   // So "C:\Windows\system32\svchost.exe -k netsvcs" keeps only the executable, while "a.exe.bak"
   // gives null.
   if(value.StartsWith("\"",StringComparison.Ordinal)){ int end=value.IndexOf('"',1); if(end<0)return null; value=value.Substring(1,end-1); }
   else { int exe=value.IndexOf(".exe",StringComparison.OrdinalIgnoreCase); if(exe<0||(exe+4<value.Length && !char.IsWhiteSpace(value[exe+4])))return null; value=value.Substring(0,exe+4); }
   // Strips the NT object-manager prefix "\??\" so that the remaining path can be rooted.
   if(value.StartsWith(@"\??\",StringComparison.Ordinal)) value=value.Substring(4);
   // "\SystemRoot\" is 12 characters long; the remainder is placed under the Windows directory.
   if(value.StartsWith(@"\SystemRoot\",StringComparison.OrdinalIgnoreCase)) value=Path.Combine(windowsDirectory,value.Substring(12));
   // A relative "System32\" path is resolved against the Windows directory.
   if(value.StartsWith(@"System32\",StringComparison.OrdinalIgnoreCase)) value=Path.Combine(windowsDirectory,value);
   // Leftover unexpanded variables and relative paths give null. The trailing separator on root
   // stops "C:\Windows" from matching "C:\WindowsApps".
   if(value.IndexOf('%')>=0||!Path.IsPathRooted(value))return null; string root=Path.GetFullPath(windowsDirectory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
   // GetFullPath normalises ".." segments before the case-insensitive prefix comparison.
   return Path.GetFullPath(value).StartsWith(root,StringComparison.OrdinalIgnoreCase);
  }catch(Exception){return null;}
 }
 /// <summary>
 /// Accepts only readable counts that satisfy 0 ≤ thirdParty ≤ delayed ≤ automatic ≤
 /// MaximumServices; anything else becomes Unknown.
 /// </summary>
 internal static ServiceStartupSnapshot FromValues(bool readable,int automatic,int delayed,int thirdParty){ if(!readable||automatic<0||automatic>MaximumServices||delayed<0||thirdParty<0||delayed>automatic||thirdParty>delayed)return ServiceStartupSnapshot.Unknown("Service startup evidence was incomplete."); return new ServiceStartupSnapshot{Readable=true,Automatic=automatic,Delayed=delayed,ThirdPartyDelayed=thirdParty,Limitation=EvidenceScope}; }
}
internal static class ServiceStartupRule { internal static EssentialCheckResult Evaluate(DateTime at,ServiceStartupSnapshot snapshot){ string t=at.ToUniversalTime().ToString("o",CultureInfo.InvariantCulture); var ev=new List<EssentialEvidence>(); if(snapshot==null||!snapshot.Readable){ev.Add(new EssentialEvidence{label="Disponibilidade da evidência",value="Unknown",source="Read-only service registry aggregate"});return Result(t,"could_not_check","information","unknown","O arranque dos serviços não pôde ser verificado","O inventário ficou desconhecido ou incompleto.",snapshot==null?"No evidence.":snapshot.Limitation,"Nenhuma alteração foi feita.",ev);}
  ev.Add(new EssentialEvidence{label="Serviços automáticos",value=snapshot.Automatic.ToString(CultureInfo.InvariantCulture),source="Read-only service registry aggregate"});ev.Add(new EssentialEvidence{label="Serviços automáticos atrasados",value=snapshot.Delayed.ToString(CultureInfo.InvariantCulture),source="Read-only service registry aggregate"});ev.Add(new EssentialEvidence{label="Atrasados fora do Windows",value=snapshot.ThirdPartyDelayed.ToString(CultureInfo.InvariantCulture),source="Read-only service registry aggregate"});
  // Both thresholds must hold. For example, 25 delayed with only 9 outside Windows still gives
  // healthy.
  if(snapshot.Delayed>=20 && snapshot.ThirdPartyDelayed>=10)return Result(t,"attention","low","confirmed","Há muitos serviços atrasados fora do Windows","A configuração pode prolongar actividade depois do início de sessão.",snapshot.Limitation,"Revê manualmente os serviços antes de alterar qualquer arranque.",ev);
  return Result(t,"healthy","healthy","confirmed","A configuração de arranque dos serviços está dentro do limiar","Não foi observado o limiar definido para serviços atrasados fora do Windows.",snapshot.Limitation,"Nenhuma alteração é recomendada.",ev); }
 private static EssentialCheckResult Result(string time,string outcome,string severity,string confidence,string title,string summary,string limitation,string action,List<EssentialEvidence> evidence){return new EssentialCheckResult{id="service_startup",area="performance",outcome=outcome,severity=severity,confidence=confidence,title=title,summary=summary,limitation=limitation,recommendedAction=action,observedAtUtc=time,evidence=evidence};}
}
}
