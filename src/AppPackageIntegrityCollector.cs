/*
 * Checks whether a fixed list of Windows app packages is registered for the current user, then
 * turns the counts into a check result. Collect reads the subkey names under the per-user AppModel
 * package repository key and matches each name against the list. It builds a snapshot of checked,
 * present and missing counts, and turns cancellation or any read failure into an Unknown snapshot
 * instead of throwing. FromValues builds the same snapshot from supplied counts.
 * AppPackageIntegrityRule.Evaluate maps either snapshot to an "app_package_integrity" result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
namespace Lordalix.PcDiagnostics.Engine {
/// <summary>
/// A registration counts for a prefix when its key name equals the prefix or starts with the prefix
/// plus "_". So "Microsoft.WindowsStore_x" matches, but "Microsoft.WindowsStoreX" does not.
/// </summary>
internal static class AppPackageIntegrityCollector { private static readonly string[] Prefixes = new string[]{"Microsoft.WindowsStore","Microsoft.DesktopAppInstaller","Microsoft.Windows.Photos","Microsoft.ScreenSketch","Microsoft.WindowsCalculator","MicrosoftWindows.Client.WebExperience","MicrosoftWindows.Client.CBS"};
 /// <summary>
 /// found holds prefixes, not key names, so several registered versions of one package count once.
 /// Present therefore never exceeds Prefixes.Length, and Missing is never negative: with 7 prefixes
 /// and 5 found, Missing is 2. OperationCanceledException is caught before the general catch so
 /// that cancellation keeps its own message.
 /// </summary>
 internal static AppPackageIntegritySnapshot Collect(CancellationToken token){ if(token.IsCancellationRequested) return AppPackageIntegritySnapshot.Unknown("App package collection was cancelled."); try{ using(RegistryKey root=Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages",false)){ if(root==null) return AppPackageIntegritySnapshot.Unknown("Package registrations could not be read."); var found=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(string name in root.GetSubKeyNames()){ token.ThrowIfCancellationRequested(); foreach(string prefix in Prefixes){ if(name.StartsWith(prefix+"_",StringComparison.OrdinalIgnoreCase)||name.Equals(prefix,StringComparison.OrdinalIgnoreCase)) found.Add(prefix); } } return new AppPackageIntegritySnapshot{ Readable=true, Checked=Prefixes.Length, Present=found.Count, Missing=Prefixes.Length-found.Count, Limitation="Only allow-listed component presence was evaluated; full package names and paths were not exported." }; } }catch(OperationCanceledException){return AppPackageIntegritySnapshot.Unknown("App package collection was cancelled.");}catch(Exception){return AppPackageIntegritySnapshot.Unknown("Allow-listed package registrations could not be read.");}
 }
 /// <summary>
 /// Rejects inconsistent counts. For example, (true,7,5,2) is accepted, but (true,7,5,1) or any
 /// negative count yields Unknown.
 /// </summary>
 internal static AppPackageIntegritySnapshot FromValues(bool readable,int checkedCount,int present,int missing){ if(!readable||checkedCount<0||present<0||missing<0||present+missing!=checkedCount)return AppPackageIntegritySnapshot.Unknown("App package evidence was incomplete."); return new AppPackageIntegritySnapshot{Readable=true,Checked=checkedCount,Present=present,Missing=missing,Limitation="Only allow-listed component presence was evaluated; full package names and paths were not exported."}; }
}
/// <summary>
/// The timestamp is converted to UTC and written in round-trip "o" format. A null snapshot reports
/// "No evidence." as its limitation. The three count entries are added only for a readable
/// snapshot. Missing of zero gives healthy; any positive Missing gives attention with low severity.
/// </summary>
internal static class AppPackageIntegrityRule { internal static EssentialCheckResult Evaluate(DateTime at,AppPackageIntegritySnapshot s){ string t=at.ToUniversalTime().ToString("o",CultureInfo.InvariantCulture); var ev=new List<EssentialEvidence>(); if(s==null||!s.Readable){ ev.Add(new EssentialEvidence{label="Disponibilidade da evidência",value="Unknown",source="Read-only AppX registry aggregate"}); return Result(t,"could_not_check","information","unknown","A integridade dos componentes não pôde ser verificada","O inventário allow-listed ficou desconhecido ou incompleto.",s==null?"No evidence.":s.Limitation,"Nenhuma alteração foi feita.",ev);} ev.Add(new EssentialEvidence{label="Componentes avaliados",value=s.Checked.ToString(CultureInfo.InvariantCulture),source="Read-only allow-listed AppX registry aggregate"}); ev.Add(new EssentialEvidence{label="Componentes presentes",value=s.Present.ToString(CultureInfo.InvariantCulture),source="Read-only allow-listed AppX registry aggregate"}); ev.Add(new EssentialEvidence{label="Componentes ausentes",value=s.Missing.ToString(CultureInfo.InvariantCulture),source="Read-only allow-listed AppX registry aggregate"}); if(s.Missing<=0)return Result(t,"healthy","healthy","confirmed","Os componentes Windows allow-listed estão presentes","Todos os componentes avaliados foram encontrados.",s.Limitation,"Nenhuma alteração é recomendada.",ev); return Result(t,"attention","low","confirmed","Há componentes Windows allow-listed ausentes","Um ou mais componentes nomeados não foram encontrados.",s.Limitation,"Confirma manualmente os componentes; nenhuma reparação foi executada.",ev); } private static EssentialCheckResult Result(string timestamp,string outcome,string severity,string confidence,string title,string summary,string limitation,string action,List<EssentialEvidence> evidence){return new EssentialCheckResult{id="app_package_integrity",area="system",outcome=outcome,severity=severity,confidence=confidence,title=title,summary=summary,limitation=limitation,recommendedAction=action,observedAtUtc=timestamp,evidence=evidence};} }
}
