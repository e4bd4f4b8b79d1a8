/*
 * Runs four read-only Windows health checks and turns each raw observation into a graded check
 * result. Run collects system-drive space, pending-restart markers, device problem codes and
 * Windows Update configuration one after another. Any exception from a collector becomes an
 * unreadable observation, and the device collector runs on its own thread with a 3.5 second limit.
 * Evaluate passes each observation to its evaluator, which returns attention, healthy or
 * could_not_check, and then totals the outcomes into the summary counters. The evaluators share
 * the Result and EvidenceGap builders and the SafeText and FormatBytes helpers, and all four
 * results carry the same round-trip UTC timestamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>
    /// Has no state. Every member is static, and thresholds are compile-time constants, so
    /// concurrent calls to Run or Evaluate do not interact except through the collectors
    /// themselves.
    /// </summary>
    internal static class EssentialCheckupRunner
    {
        /// <summary>
        /// 15 GiB as bytes: 15 × 1024³ = 16,106,127,360. The drive check compares the absolute free
        /// bytes against this value alongside LowFreePercentage, and either one alone can trigger
        /// attention.
        /// </summary>
        internal const long LowFreeBytes = 15L * 1024L * 1024L * 1024L;
        internal const double LowFreePercentage = 10.0;
        /// <summary>
        /// Below this free percentage an attention result becomes "high" instead of "medium". It
        /// only applies once one of the two low-space thresholds has already been crossed.
        /// </summary>
        internal const double CriticalFreePercentage = 5.0;
        /// <summary>
        /// Reported as totalChecks. It must match the number of evaluators listed in Evaluate, so a
        /// new check needs both changed.
        /// </summary>
        private const int ExpectedCheckCount = 4;

        /// <summary>
        /// Collects all four observations one at a time and evaluates them against the caller's
        /// timestamp instead of the current clock. An exception from any one collector is caught
        /// and turned into that collector's unreadable form, so one failing source never stops the
        /// others.
        /// </summary>
        internal static EssentialCheckupResult Run(DateTime observedAtUtc)
        {
            SystemDriveObservation drive;
            try { drive = WindowsEssentialEvidence.CollectSystemDrive(); }
            catch (Exception) { drive = SystemDriveObservation.Unreadable(); }

            RestartObservation restart;
            try { restart = WindowsEssentialEvidence.CollectPendingRestart(); }
            catch (Exception) { restart = RestartObservation.Unreadable(); }

            DeviceObservation devices;
            try
            {
                // Only the device inventory gets a time limit. A stalled query here is abandoned
                // after 3500 ms and reported as unreadable, and the remaining update check still
                // runs.
                devices = CollectDeviceBounded(
                    WindowsEssentialEvidence.CollectProblemDevices,
                    TimeSpan.FromMilliseconds(3500));
            }
            catch (Exception)
            {
                devices = DeviceObservation.Unreadable();
            }

            UpdateConfigurationObservation updates;
            try { updates = WindowsEssentialEvidence.CollectWindowsUpdateConfiguration(); }
            catch (Exception) { updates = UpdateConfigurationObservation.Unreadable(); }

            return Evaluate(observedAtUtc, drive, restart, devices, updates);
        }

        /// <summary>
        /// Runs collect on a background thread and waits at most timeout. A null delegate, a zero
        /// or negative timeout, a timeout expiry, a thrown exception and a null return all produce
        /// DeviceObservation.Unreadable(), so callers never receive null.
        /// </summary>
        internal static DeviceObservation CollectDeviceBounded(
            Func<DeviceObservation> collect,
            TimeSpan timeout)
        {
            if (collect == null || timeout <= TimeSpan.Zero)
            {
                return DeviceObservation.Unreadable();
            }

            // The worker writes its result into this shared holder object. Join establishes the
            // ordering that lets the calling thread read Result after the thread finishes.
            var holder = new DeviceCollectionHolder();
            Thread worker = new Thread(delegate()
            {
                try { holder.Result = collect() ?? DeviceObservation.Unreadable(); }
                catch (Exception) { holder.Result = DeviceObservation.Unreadable(); }
            });
            // Background so that a worker still blocked after a timeout does not keep the process
            // alive on exit.
            worker.IsBackground = true;
            worker.Name = "Lordalix PC Diagnostic device evidence";
            worker.Start();
            // On timeout the worker is not stopped. It keeps running, and whatever it later stores
            // in holder is never read.
            if (!worker.Join(timeout))
            {
                return DeviceObservation.Unreadable();
            }
            return holder.Result ?? DeviceObservation.Unreadable();
        }

        /// <summary>
        /// Pure grading step with no system access, so it can be called with hand-built
        /// observations. The result always holds exactly four checks, in drive, restart, devices,
        /// update order, and completedChecks + couldNotCheck equals 4.
        /// </summary>
        internal static EssentialCheckupResult Evaluate(
            DateTime observedAtUtc,
            SystemDriveObservation drive,
            RestartObservation restart,
            DeviceObservation devices,
            UpdateConfigurationObservation updates)
        {
            // ToUniversalTime treats an Unspecified-kind value as local time before converting.
            // The "o" format yields an invariant round-trip string such as
            // 2024-01-02T03:04:05.0000000Z.
            string timestamp = observedAtUtc.ToUniversalTime()
                .ToString("o", CultureInfo.InvariantCulture);
            List<EssentialCheckResult> checks = new List<EssentialCheckResult>
            {
                EvaluateSystemDrive(timestamp, drive),
                EvaluatePendingRestart(timestamp, restart),
                EvaluateProblemDevices(timestamp, devices),
                EvaluateWindowsUpdateConfiguration(timestamp, updates)
            };

            EssentialCheckupResult result = new EssentialCheckupResult
            {
                totalChecks = ExpectedCheckCount,
                checks = checks
            };
            foreach (EssentialCheckResult check in checks)
            {
                // Ordinal comparison means outcome strings must match exactly. A could_not_check
                // result counts only toward couldNotCheck and is excluded from completedChecks.
                if (string.Equals(check.outcome, "could_not_check", StringComparison.Ordinal))
                {
                    result.couldNotCheck++;
                    continue;
                }
                // Any outcome other than could_not_check counts as completed. An outcome that is
                // neither attention nor healthy would add to completedChecks without touching
                // either sub-counter.
                result.completedChecks++;
                if (string.Equals(check.outcome, "attention", StringComparison.Ordinal))
                {
                    result.needsAttention++;
                }
                else if (string.Equals(check.outcome, "healthy", StringComparison.Ordinal))
                {
                    result.healthy++;
                }
            }
            return result;
        }

        /// <summary>
        /// Grades free space on the Windows drive. Attention is raised when either the percentage
        /// or the absolute free bytes falls below its threshold.
        /// </summary>
        private static EssentialCheckResult EvaluateSystemDrive(string timestamp, SystemDriveObservation observation)
        {
            // Rejects readings that cannot form a valid percentage: zero total (division by zero),
            // negative free space, or free space larger than capacity.
            if (observation == null || !observation.Readable || observation.TotalBytes <= 0
                || observation.FreeBytes < 0 || observation.FreeBytes > observation.TotalBytes)
            {
                return EvidenceGap(
                    "system_drive_space",
                    "storage",
                    "System drive free space could not be checked",
                    "Windows did not expose a usable capacity reading for its system drive.",
                    "System.IO.DriveInfo",
                    "An unavailable drive reading is not evidence that storage space is healthy or low.",
                    timestamp);
            }

            // Example: 100 GiB total with 12 GiB free gives 12.0%. That clears the 10% rule, but
            // 12 GiB is under 15 GiB, so the result is attention/medium. With 500 GiB total and 20
            // GiB free the figure is 4.0%, which gives attention/high.
            double percentage = (double)observation.FreeBytes / observation.TotalBytes * 100.0;
            List<EssentialEvidence> evidence = new List<EssentialEvidence>
            {
                new EssentialEvidence { label = "System drive", value = SafeText(observation.Root, "Windows drive"), source = "Environment.SpecialFolder.Windows and System.IO.DriveInfo" },
                new EssentialEvidence { label = "Free space", value = FormatBytes(observation.FreeBytes) + " (" + percentage.ToString("0.0", CultureInfo.InvariantCulture) + "%)", source = "System.IO.DriveInfo.AvailableFreeSpace" },
                new EssentialEvidence { label = "Capacity", value = FormatBytes(observation.TotalBytes), source = "System.IO.DriveInfo.TotalSize" }
            };
            // Either threshold alone is enough. A 1 TB drive with 90 GB free is 9% and is flagged
            // even though the absolute space is large.
            if (percentage < LowFreePercentage || observation.FreeBytes < LowFreeBytes)
            {
                return Result(
                    "system_drive_space",
                    "storage",
                    "attention",
                    percentage < CriticalFreePercentage ? "high" : "medium",
                    "confirmed",
                    "The Windows system drive is running low on free space",
                    "The measured free space is below 10% or 15 GB. This can reduce working room for updates, caches, and temporary files.",
                    "This check measures capacity only; it does not identify which files are safe to remove or promise a speed increase.",
                    "Review storage usage and decide manually what can be archived or removed. Lordalix changes nothing.",
                    timestamp,
                    evidence);
            }
            return Result(
                "system_drive_space",
                "storage",
                "healthy",
                "healthy",
                "confirmed",
                "The Windows system drive has usable free space",
                "The measured free space is above the current low-space thresholds.",
                "This is a point-in-time capacity reading and is not a physical-drive health test.",
                "No action is recommended from this check.",
                timestamp,
                evidence);
        }

        /// <summary>
        /// A positive marker is checked first, so attention is reported even if some marker sources
        /// were unreadable. "Healthy" requires all three sources to have been read.
        /// </summary>
        private static EssentialCheckResult EvaluatePendingRestart(string timestamp, RestartObservation observation)
        {
            if (observation != null && observation.MarkerPresent)
            {
                return Result(
                    "pending_restart",
                    "windows",
                    "attention",
                    "low",
                    "high",
                    "Windows reports a pending restart marker",
                    "A standard servicing marker is present and an update or component operation may be waiting for a restart.",
                    "A marker can remain temporarily or be cleared by later servicing; it does not prove that a fault exists.",
                    "Save current work and restart Windows when convenient, then check whether the marker clears.",
                    timestamp,
                    new List<EssentialEvidence>
                    {
                        new EssentialEvidence { label = "Restart marker", value = SafeText(observation.MarkerSource, "Present"), source = "Read-only Windows Registry marker presence" },
                        new EssentialEvidence { label = "Readable marker sources", value = observation.SourcesRead.ToString(CultureInfo.InvariantCulture) + " of 3", source = "Read-only Windows Registry access" }
                    });
            }
            // Without a positive marker, fewer than three readable sources gives could_not_check,
            // because an unread source might hold the marker. A null observation is reported as 0
            // of 3.
            if (observation == null || observation.SourcesRead < 3)
            {
                int readable = observation == null ? 0 : observation.SourcesRead;
                return EvidenceGap(
                    "pending_restart",
                    "windows",
                    "Pending restart state could not be fully checked",
                    readable.ToString(CultureInfo.InvariantCulture) + " of 3 standard marker sources were readable and no positive marker was observed.",
                    "Read-only Windows Registry markers",
                    "Unread marker sources prevent a reliable conclusion that no restart is pending.",
                    timestamp);
            }
            return Result(
                "pending_restart",
                "windows",
                "healthy",
                "healthy",
                "high",
                "No standard pending restart marker was found",
                "All three standard read-only marker sources were readable and none reported a pending restart.",
                "Applications can request a restart without using these markers, so this is not an exhaustive guarantee.",
                "No restart is recommended from this evidence alone.",
                timestamp,
                new List<EssentialEvidence>
                {
                    new EssentialEvidence { label = "Readable marker sources", value = "3 of 3", source = "CBS, Windows Update, and Session Manager Registry markers" }
                });
        }

        /// <summary>
        /// Branches in this order: unreadable inventory gives a gap, zero or negative TotalProblems
        /// gives healthy, and anything else gives attention with one evidence row per listed
        /// problem device.
        /// </summary>
        private static EssentialCheckResult EvaluateProblemDevices(string timestamp, DeviceObservation observation)
        {
            if (observation == null || !observation.Readable)
            {
                return EvidenceGap(
                    "problem_devices",
                    "devices",
                    "Device Manager problem codes could not be checked",
                    "Windows did not return a readable device problem inventory.",
                    "Win32_PnPEntity ConfigManagerErrorCode",
                    "An unreadable inventory is not evidence that every device is working.",
                    timestamp);
            }
            if (observation.TotalProblems <= 0)
            {
                return Result(
                    "problem_devices",
                    "devices",
                    "healthy",
                    "healthy",
                    "high",
                    "Device Manager returned no non-zero problem codes",
                    "The local Windows device inventory was readable and no device reported a ConfigManager problem code.",
                    "This checks Device Manager status codes only; it cannot prove physical health or driver quality.",
                    "No driver action is recommended from this check.",
                    timestamp,
                    new List<EssentialEvidence>
                    {
                        new EssentialEvidence { label = "Devices with a problem code", value = "0", source = "Win32_PnPEntity ConfigManagerErrorCode" }
                    });
            }

            // Problems can hold fewer entries than TotalProblems. Only the listed entries get
            // per-device rows, each with a name capped by SafeText.
            List<EssentialEvidence> evidence = new List<EssentialEvidence>();
            foreach (DeviceProblemObservation problem in observation.Problems)
            {
                evidence.Add(new EssentialEvidence
                {
                    label = SafeText(problem.DisplayName, "Unnamed device"),
                    value = "Problem code " + problem.ProblemCode.ToString(CultureInfo.InvariantCulture),
                    source = "Win32_PnPEntity ConfigManagerErrorCode"
                });
            }
            // Example: TotalProblems 7 with 5 listed entries adds one "Additional devices" row
            // with value 2.
            if (observation.TotalProblems > observation.Problems.Count)
            {
                evidence.Add(new EssentialEvidence
                {
                    label = "Additional devices",
                    value = (observation.TotalProblems - observation.Problems.Count).ToString(CultureInfo.InvariantCulture),
                    source = "Bounded Win32_PnPEntity result count"
                });
            }
            // Severity is "medium" only when the observation reports no non-missing-driver problem
            // and every listed code is 28. Any other listed code, or that flag being true, makes
            // it "high".
            bool onlyMissingDriver = observation.HasNonMissingDriverProblem == false;
            foreach (DeviceProblemObservation problem in observation.Problems)
            {
                if (problem.ProblemCode != 28)
                {
                    onlyMissingDriver = false;
                    break;
                }
            }
            return Result(
                "problem_devices",
                "devices",
                "attention",
                onlyMissingDriver ? "medium" : "high",
                "confirmed",
                "Windows reports one or more device problem codes",
                observation.TotalProblems.ToString(CultureInfo.InvariantCulture) +
                " device entries reported a non-zero ConfigManager problem code.",
                "A problem code describes Windows' current device state; it does not identify the root cause or justify an automatic driver installation.",
                "Inspect the listed device in Device Manager. Use only Windows Update or the device manufacturer's verified support channel for any later driver decision.",
                timestamp,
                evidence);
        }

        /// <summary>
        /// A reported disabling takes precedence over incomplete reading, as with restart markers.
        /// Otherwise all expected sources must be readable before a healthy result is returned.
        /// </summary>
        private static EssentialCheckResult EvaluateWindowsUpdateConfiguration(string timestamp, UpdateConfigurationObservation observation)
        {
            if (observation != null && observation.DisabledEvidence.Count > 0)
            {
                int disabled = observation.DisabledComponentKeys.Count;
                // Severity scales with the number of disabled component keys: 1 gives low, 2–3
                // give medium, and 4 or more give high. The count comes from
                // DisabledComponentKeys, while the branch itself is entered on DisabledEvidence
                // rows.
                string severity = disabled >= 4 ? "high" : disabled >= 2 ? "medium" : "low";
                return Result(
                    "windows_update_configuration",
                    "windows",
                    "attention",
                    severity,
                    "high",
                    "Windows Update has components disabled by configuration",
                    disabled.ToString(CultureInfo.InvariantCulture) +
                    (disabled == 1
                        ? " update component is explicitly disabled."
                        : " independent update components are explicitly disabled."),
                    "Only explicit policy values and service Start=4 are treated as disabling evidence. A service that is merely stopped is normal and is never reported as a problem.",
                    "Review the listed configuration. If this PC is managed, confirm it with its administrator before changing anything. Lordalix changes nothing.",
                    timestamp,
                    observation.DisabledEvidence);
            }
            if (observation == null || observation.ReadableSources < observation.ExpectedSources)
            {
                int readable = observation == null ? 0 : observation.ReadableSources;
                // A null observation has no ExpectedSources of its own, so the type's
                // RequiredSourceCount constant supplies the denominator in the "x of y" summary.
                int expected = observation == null ? UpdateConfigurationObservation.RequiredSourceCount : observation.ExpectedSources;
                return EvidenceGap(
                    "windows_update_configuration",
                    "windows",
                    "Windows Update configuration could not be fully checked",
                    readable.ToString(CultureInfo.InvariantCulture) + " of " +
                    expected.ToString(CultureInfo.InvariantCulture) +
                    " required policy and service configuration sources were readable.",
                    "Read-only Windows Update policy and service Registry values",
                    "Unread configuration cannot prove that Windows Update is available or disabled.",
                    timestamp);
            }
            return Result(
                "windows_update_configuration",
                "windows",
                "healthy",
                "healthy",
                "high",
                "No explicit Windows Update disabling configuration was found",
                "All required policy and service Start values were readable and none explicitly disabled an update component.",
                "This does not prove that updates are current, that an update server is reachable, or that a future scan will succeed.",
                "No configuration change is recommended from this evidence.",
                timestamp,
                new List<EssentialEvidence>
                {
                    new EssentialEvidence { label = "Configuration sources", value = observation.ReadableSources.ToString(CultureInfo.InvariantCulture) + " of " + observation.ExpectedSources.ToString(CultureInfo.InvariantCulture), source = "Windows Update policy DWORDs and service Start DWORDs in HKLM" }
                });
        }

        /// <summary>
        /// Every gap has the same shape: outcome could_not_check, severity information, confidence
        /// unknown, a fixed no-change recommendation, and a single evidence row marking the named
        /// source as unreadable.
        /// </summary>
        private static EssentialCheckResult EvidenceGap(string id, string area, string title, string summary, string source, string limitation, string timestamp)
        {
            return Result(id, area, "could_not_check", "information", "unknown", title, summary, limitation, "Make no system change from missing evidence. A later explicit check may be able to read it.", timestamp, new List<EssentialEvidence> { new EssentialEvidence { label = "Evidence availability", value = "Unreadable", source = source } });
        }

        /// <summary>
        /// Positional builder shared by all evaluators. The argument order matters, because
        /// limitation comes before recommendedAction and both are plain strings the compiler cannot
        /// tell apart.
        /// </summary>
        private static EssentialCheckResult Result(string id, string area, string outcome, string severity, string confidence, string title, string summary, string limitation, string recommendedAction, string timestamp, List<EssentialEvidence> evidence)
        {
            return new EssentialCheckResult { id = id, area = area, outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = recommendedAction, observedAtUtc = timestamp, evidence = evidence };
        }

        /// <summary>
        /// Null, empty or whitespace input gives the fallback. Other input is trimmed and cut to at
        /// most 160 characters, so a 200-character device name keeps its first 160.
        /// </summary>
        private static string SafeText(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) { return fallback; }
            string trimmed = value.Trim();
            return trimmed.Length <= 160 ? trimmed : trimmed.Substring(0, 160);
        }

        /// <summary>
        /// Divides by 1024³ and rounds to one decimal with an invariant "." separator. For example,
        /// LowFreeBytes formats as "15.0 GB".
        /// </summary>
        private static string FormatBytes(long value)
        {
            return (value / 1024.0 / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }
    }
}
