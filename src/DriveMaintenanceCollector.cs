/*
 * Reads the state, last result and last run time of the ScheduledDefrag task through late-bound
 * Task Scheduler COM calls. It also counts physical disks by media type through the Storage WMI
 * namespace. Collect acquires the service, folder and task in that order and releases them in
 * reverse in its finally block. Any exception, cancellation or oversized inventory yields a gap
 * snapshot instead of partial data. DriveMaintenanceRule checks readability, task state, run
 * history and result code in that order, so the first condition that applies decides the outcome.
 */
using System;
using System.Globalization;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>Aggregate drive evidence only. No task path, action or physical-disk identity is exported.</summary>
    internal sealed class DriveMaintenanceSnapshot { public bool Readable; public int TaskState; public int LastResult; public bool HasRunHistory; public DateTime? LastRunTimeUtc; public int Hdd, Ssd, UnknownMedia; public string Limitation; public static DriveMaintenanceSnapshot Gap(string limitation){ return new DriveMaintenanceSnapshot{ Readable=false, Limitation=limitation}; } }

    internal static class DriveMaintenanceCollector
    {
        /// <summary>
        /// Bound on counted unknown-media rows; exceeding it abandons the whole collection.
        /// </summary>
        private const int Cap = 64;
        internal static DriveMaintenanceSnapshot Collect(CancellationToken token)
        {
            if (token.IsCancellationRequested) return DriveMaintenanceSnapshot.Gap("Drive maintenance collection was cancelled.");
            object service = null, folder = null, task = null;
            try
            {
                // The scheduler is created by ProgID and driven through reflection, so no interop
                // types are referenced; Connect is called with no arguments before any folder
                // lookup.
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
                if (service == null) return DriveMaintenanceSnapshot.Gap("Task Scheduler COM was unavailable.");
                service.GetType().InvokeMember("Connect", BindingFlags.InvokeMethod, null, service, new object[] { });
                // A missing folder or task surfaces as an exception from the COM call, which the
                // catch below turns into a gap.
                folder = service.GetType().InvokeMember("GetFolder", BindingFlags.InvokeMethod, null, service, new object[] { @"\Microsoft\Windows\Defrag" });
                task = folder.GetType().InvokeMember("GetTask", BindingFlags.InvokeMethod, null, folder, new object[] { "ScheduledDefrag" });
                token.ThrowIfCancellationRequested();
                // Both properties are converted to Int32, so a failing result code keeps its
                // negative sign for the rule's HRESULT check.
                int state = Convert.ToInt32(task.GetType().InvokeMember("State", BindingFlags.GetProperty, null, task, null), CultureInfo.InvariantCulture);
                int result = Convert.ToInt32(task.GetType().InvokeMember("LastTaskResult", BindingFlags.GetProperty, null, task, null), CultureInfo.InvariantCulture);
                DateTime? lastRun;
                // Unreadable history does not fail collection; it only leaves HasRunHistory false
                // and LastRunTimeUtc null.
                bool hasRunHistory = TryGetTaskHistory(task, out lastRun);
                int hdd = 0, ssd = 0, unknown = 0;
                using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT MediaType FROM MSFT_PhysicalDisk"))
                using (var rows = searcher.Get())
                foreach (ManagementObject row in rows)
                {
                    // The counter is raised before the media type is known and lowered again for
                    // HDD or SSD, so after each row it holds the unknown count; this check
                    // therefore bounds rows whose media is neither.
                    if (++unknown > Cap) return DriveMaintenanceSnapshot.Gap("Physical-media inventory exceeded the bounded limit.");
                    token.ThrowIfCancellationRequested();
                    object media = row["MediaType"];
                    // MediaType 3 counts as HDD and 4 as SSD, while null or any other value stays
                    // unknown; rows 4, 3 and 0 give one SSD, one HDD and one unknown.
                    if (media != null && Convert.ToUInt16(media, CultureInfo.InvariantCulture) == 3) { hdd++; unknown--; }
                    else if (media != null && Convert.ToUInt16(media, CultureInfo.InvariantCulture) == 4) { ssd++; unknown--; }
                    row.Dispose();
                }
                return new DriveMaintenanceSnapshot { Readable = true, TaskState = state, LastResult = result, HasRunHistory = hasRunHistory, LastRunTimeUtc = lastRun, Hdd = hdd, Ssd = ssd, UnknownMedia = unknown, Limitation = "Only the allow-listed ScheduledDefrag state, history availability and aggregate media types were retained; task actions, paths and disk identities were not exported." };
            }
            catch (OperationCanceledException) { return DriveMaintenanceSnapshot.Gap("Drive maintenance collection was cancelled."); }
            catch (Exception) { return DriveMaintenanceSnapshot.Gap("Scheduled drive maintenance evidence could not be read."); }
            finally { if (task != null) Marshal.FinalReleaseComObject(task); if (folder != null) Marshal.FinalReleaseComObject(folder); if (service != null) Marshal.FinalReleaseComObject(service); }
        }

        /// <summary>
        /// Accepts a DateTime as returned, or a string parsed with invariant culture and taken as
        /// local time, then converts the value to UTC.
        /// </summary>
        private static bool TryGetTaskHistory(object task, out DateTime? lastRunTimeUtc)
        {
            lastRunTimeUtc = null;
            try
            {
                object raw = task.GetType().InvokeMember("LastRunTime", BindingFlags.GetProperty, null, task, null);
                DateTime parsed;
                if (raw is DateTime) parsed = (DateTime)raw;
                else if (raw == null || !DateTime.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed)) return false;
                DateTime utc = parsed.ToUniversalTime();
                // Years up to 1900 count as no run, and times more than five minutes ahead of now
                // are rejected; a run stamped ten minutes in the future returns false.
                if (parsed.Year <= 1900 || utc > DateTime.UtcNow.AddMinutes(5) || utc < DateTime.MinValue.ToUniversalTime()) return false;
                lastRunTimeUtc = utc;
                return true;
            }
            catch { }
            return false;
        }

        private static bool HasTaskHistory(object task)
        {
            try
            {
                object raw = task.GetType().InvokeMember("LastRunTime", BindingFlags.GetProperty, null, task, null);
                DateTime parsed;
                if (raw is DateTime) parsed = (DateTime)raw;
                else if (raw == null || !DateTime.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed)) return false;
                return parsed > DateTime.MinValue && parsed.Year > 1900 && parsed <= DateTime.UtcNow.AddMinutes(5);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Rejects unreadable input, a negative state, negative disk counts and int.MinValue as the
        /// result; the run time itself is not set here, only the history flag.
        /// </summary>
        internal static DriveMaintenanceSnapshot FromValues(bool readable, int state, int result, bool hasRunHistory, int hdd, int ssd, int unknown)
        {
            if (!readable || state < 0 || result == int.MinValue || hdd < 0 || ssd < 0 || unknown < 0)
                return DriveMaintenanceSnapshot.Gap("Drive maintenance evidence was incomplete.");
            return new DriveMaintenanceSnapshot { Readable = true, TaskState = state, LastResult = result, HasRunHistory = hasRunHistory, Hdd = hdd, Ssd = ssd, UnknownMedia = unknown, Limitation = "Only the allow-listed ScheduledDefrag state and aggregate media types were retained; task actions, paths and disk identities were not exported." };
        }
    }

    internal static class DriveMaintenanceRule
    {
        internal static EssentialCheckResult Evaluate(DateTime at, DriveMaintenanceSnapshot s)
        {
            string ts = at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            var ev = new System.Collections.Generic.List<EssentialEvidence>();
            // An unreadable snapshot gets a single Unknown evidence item and no task or disk
            // values.
            if (s == null || !s.Readable) return Result(ts, "could_not_check", "information", "unknown", "A manutenção dos discos não pôde ser verificada", "A tarefa agendada ou o inventário de media ficou desconhecido.", s == null ? "No evidence." : s.Limitation, "Nenhuma alteração foi feita.", new System.Collections.Generic.List<EssentialEvidence>{ new EssentialEvidence{ label="Disponibilidade da evidência", value="Unknown", source="Read-only Task Scheduler/Storage aggregate" } });
            // Evidence is built before any state branch, so every later outcome carries the same
            // six items.
            ev.Add(new EssentialEvidence { label = "Estado da tarefa", value = s.TaskState.ToString(CultureInfo.InvariantCulture), source = "Allow-listed ScheduledDefrag task" });
            ev.Add(new EssentialEvidence { label = "Resultado anterior", value = s.LastResult.ToString(CultureInfo.InvariantCulture), source = "Allow-listed ScheduledDefrag task" });
            ev.Add(new EssentialEvidence { label = "Histórico de execução", value = s.HasRunHistory ? "Available" : "Unknown", source = "Allow-listed ScheduledDefrag task" });
            ev.Add(new EssentialEvidence { label = "Discos HDD", value = s.Hdd.ToString(CultureInfo.InvariantCulture), source = "MSFT_PhysicalDisk aggregate" });
            ev.Add(new EssentialEvidence { label = "Discos SSD", value = s.Ssd.ToString(CultureInfo.InvariantCulture), source = "MSFT_PhysicalDisk aggregate" });
            ev.Add(new EssentialEvidence { label = "Media desconhecido", value = s.UnknownMedia.ToString(CultureInfo.InvariantCulture), source = "MSFT_PhysicalDisk aggregate" });
            // State 0 is reported as unknown, as the rule's own message states.
            if (s.TaskState == 0) return Result(ts, "could_not_check", "information", "unknown", "O estado da manutenção é desconhecido", "O Task Scheduler não devolveu um estado interpretável.", s.Limitation, "Nenhuma alteração foi feita.", ev);
            // State 1 is the disabled case, with severity medium only when at least one HDD was
            // counted and low otherwise. It comes before the history check, so a disabled task is
            // reported even when it never ran.
            if (s.TaskState == 1) return Result(ts, "attention", s.Hdd > 0 ? "medium" : "low", "confirmed", "A manutenção agendada está desligada", "A tarefa ScheduledDefrag está desactivada.", s.Limitation, "Revê a tarefa agendada se isto não for intencional.", ev);
            // Any other state needs a valid last run before the result code is interpreted.
            if (!s.HasRunHistory) return Result(ts, "could_not_check", "information", "unknown", "O histórico da manutenção não está disponível", "O estado existe, mas não há execução local válida para interpretar o resultado.", s.Limitation, "Nenhuma alteração foi feita.", ev);
            // A negative Int32 is an HRESULT with the failure bit set, so it is reported as an
            // error.
            if (s.LastResult < 0) return Result(ts, "attention", "medium", "confirmed", "A última manutenção reportou erro", "A tarefa allow-listed devolveu um HRESULT de erro.", s.Limitation, "Revê o estado do armazenamento; nenhuma tarefa foi iniciada.", ev);
            // Zero, 0x00041300 through 0x00041308 inclusive, and 0x00041325 pass. For example,
            // 0x00041303 goes on to healthy, while 0x00041310 lies between the range and the
            // single code and is reported as unknown.
            if (s.LastResult != 0 && (s.LastResult < 0x00041300 || s.LastResult > 0x00041308) && s.LastResult != 0x00041325) return Result(ts, "could_not_check", "information", "unknown", "O resultado da manutenção é desconhecido", "O código devolvido não está na lista de estados de sucesso conhecidos.", s.Limitation, "Nenhuma alteração foi feita.", ev);
            // Reached only after every earlier branch has been passed.
            return Result(ts, "healthy", "healthy", "confirmed", "A manutenção agendada está disponível", "A tarefa está activa e reportou um estado de sucesso conhecido.", s.Limitation, "Nenhuma alteração é recomendada.", ev);
        }
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, System.Collections.Generic.List<EssentialEvidence> evidence)
        {
            // The fixed id and area tie every outcome of this rule to one check.
            return new EssentialCheckResult { id = "drive_maintenance", area = "storage", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = timestamp, evidence = evidence };
        }
    }
}
