/*
 * Builds a backup-protection snapshot for the current Windows user and turns it into a check
 * result. It reads five sources in a fixed order: File History registry and configuration
 * metadata, Windows Backup scheduled tasks through the Task Scheduler COM service, cloud-account
 * folders and their overlap with known shell folders, installed-program uninstall entries, and
 * physical-disk health through WMI. Each reader returns a state or a success flag, and the first
 * incomplete source turns the whole collection into a gap snapshot. FromValues then validates the
 * aggregates and ranks the overall state. BackupProtectionRule maps that snapshot to a
 * Portuguese-language result with fixed evidence items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>
    /// Collects backup-protection metadata without reading, copying,
    /// restoring, deleting, or modifying user files or backup contents. All registry
    /// accesses are readonly; the Windows Backup COM task objects are released after use.
    /// </summary>
    internal static class BackupProtectionCollector
    {
        /// <summary>
        /// Cap on uninstall entries counted across all three uninstall roots combined. FromValues
        /// also uses it as the upper bound for the backup-software product count.
        /// </summary>
        internal const int MaximumSoftwareEntries = 1024;
        /// <summary>
        /// Activity older than this before the observation time is not recent. IsRecent pairs it
        /// with a one-day allowance after the observation time.
        /// </summary>
        private static readonly TimeSpan RecentWindow = TimeSpan.FromDays(31);
        /// <summary>
        /// Caps on items read from each source. Exceeding one makes that source incomplete rather
        /// than truncating it, so a partial scan never decides a state.
        /// </summary>
        private const int MaximumTaskEntries = 16;
        private const int MaximumCloudAccounts = 8;
        private const int MaximumTargetHints = 32;
        private const int MaximumVolumes = 64;
        /// <summary>
        /// Used both for the WMI disk scan and as the upper bound FromValues accepts for the
        /// failing-drive count.
        /// </summary>
        private const int MaximumDrives = 64;
        /// <summary>
        /// Read from the current user's hive only.
        /// </summary>
        private const string FileHistoryPath =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\FileHistory";
        private const string CloudAccountsPath =
            @"SOFTWARE\Microsoft\OneDrive\Accounts";
        private const string ShellFoldersPath =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";

        /// <summary>
        /// Runs the readers in order and stops at the first one that is incomplete, so later
        /// sources are not queried once a gap is known. Cancellation before or during the run
        /// yields a cancelled gap instead of an exception, and any other exception becomes a
        /// generic gap.
        /// </summary>
        internal static BackupProtectionSnapshot Collect(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return BackupProtectionSnapshot.Gap("Backup-protection collection was cancelled.");
            }

            try
            {
                // One timestamp is taken up front so File History and Windows Backup recency are
                // measured against the same instant.
                DateTime observedAtUtc = DateTime.UtcNow;
                BackupActivityState fileHistory = ReadFileHistory(observedAtUtc, token);
                if (fileHistory == BackupActivityState.Unknown)
                {
                    return BackupProtectionSnapshot.Gap("File History configuration, target or activity metadata was incomplete.");
                }

                BackupActivityState windowsBackup = ReadWindowsBackup(observedAtUtc, token);
                if (windowsBackup == BackupActivityState.Unknown)
                {
                    return BackupProtectionSnapshot.Gap("Windows Backup task or activity metadata was incomplete.");
                }

                CloudCopyState cloudCopy;
                int cloudKnownFolders;
                if (!ReadCloudCopy(out cloudCopy, out cloudKnownFolders, token))
                {
                    return BackupProtectionSnapshot.Gap("Cloud-copy configuration or known-folder evidence was incomplete.");
                }

                int backupSoftware;
                if (!ReadBackupSoftware(out backupSoftware, token))
                {
                    return BackupProtectionSnapshot.Gap("The installed backup-software inventory was incomplete or exceeded its cap.");
                }

                int failingDrives;
                if (!ReadFailingDrives(out failingDrives, token))
                {
                    return BackupProtectionSnapshot.Gap("The aggregate drive-health context was incomplete or exceeded its cap.");
                }

                // readable is passed as true because every source has already succeeded at this
                // point; FromValues still re-checks all the ranges.
                return FromValues(true, fileHistory, windowsBackup, cloudCopy, cloudKnownFolders, backupSoftware, failingDrives);
            }
            catch (OperationCanceledException)
            {
                return BackupProtectionSnapshot.Gap("Backup-protection collection was cancelled.");
            }
            catch (Exception)
            {
                return BackupProtectionSnapshot.Gap("Backup-protection metadata could not be read.");
            }
        }

        /// <summary>
        /// Validates the aggregate values and derives the overall state. Any Unknown mechanism, a
        /// count outside its range, or cloud known folders reported without cloud configuration
        /// yields a gap. cloudKnownFolders is capped at 3 because ReadCloudCopy tests exactly three
        /// shell folders.
        /// </summary>
        internal static BackupProtectionSnapshot FromValues(
            bool readable,
            BackupActivityState fileHistory,
            BackupActivityState windowsBackup,
            CloudCopyState cloudCopy,
            int cloudKnownFolders,
            int backupSoftwareProducts,
            int failingDrives)
        {
            if (!readable || fileHistory == BackupActivityState.Unknown ||
                windowsBackup == BackupActivityState.Unknown ||
                cloudCopy == CloudCopyState.Unknown ||
                cloudKnownFolders < 0 || cloudKnownFolders > 3 ||
                backupSoftwareProducts < 0 || backupSoftwareProducts > MaximumSoftwareEntries ||
                failingDrives < 0 || failingDrives > MaximumDrives ||
                (cloudCopy == CloudCopyState.NotConfigured && cloudKnownFolders != 0))
            {
                return BackupProtectionSnapshot.Gap("Backup-protection evidence was incomplete, malformed or outside its bounded limits.");
            }

            BackupProtectionState state;
            // Precedence: recent activity from either mechanism wins, then a disconnected File
            // History target, and only then is drive health consulted. Example: File History
            // Disconnected, Windows Backup Recent and 2 failing drives gives RecentBackup. File
            // History NotRecent, Windows Backup NotConfigured and 1 failing drive gives
            // NoConfirmedBackupFailingDrive.
            if (fileHistory == BackupActivityState.Recent || windowsBackup == BackupActivityState.Recent)
            {
                state = BackupProtectionState.RecentBackup;
            }
            else if (fileHistory == BackupActivityState.Disconnected)
            {
                state = BackupProtectionState.DisconnectedBackup;
            }
            else
            {
                state = failingDrives > 0
                    ? BackupProtectionState.NoConfirmedBackupFailingDrive
                    : BackupProtectionState.NoConfirmedBackup;
            }

            // Cloud copy and backup-software counts are carried here as evidence only; they never
            // change the state chosen above.
            return new BackupProtectionSnapshot
            {
                Readable = true,
                State = state,
                FileHistory = fileHistory,
                WindowsBackup = windowsBackup,
                CloudCopy = cloudCopy,
                CloudKnownFolders = cloudKnownFolders,
                BackupSoftwareProducts = backupSoftwareProducts,
                FailingDrives = failingDrives,
                Limitation = "Only fixed mechanism states, recent-activity classes and aggregate folder/software/drive counts were retained; target paths, account names, cloud providers, product names, volume identifiers, task names and event text were not exported. Recent activity does not prove that a restore will succeed.",
            };
        }

        /// <summary>
        /// Classifies File History from the current user's registry key and from any file in the
        /// local configuration folder. Either source alone marks it as configured. A configured
        /// setup is Recent only when an explicit local target matches a mounted volume and the
        /// last-protected time is inside the recent window. A target with no matching volume is
        /// Disconnected. A missing target or a missing timestamp leaves it Unknown.
        /// </summary>
        private static BackupActivityState ReadFileHistory(
            DateTime observedAtUtc,
            CancellationToken token)
        {
            bool configurationPresent = false;
            DateTime? lastProtectedUtc = null;
            var hints = new List<string>();
            token.ThrowIfCancellationRequested();

            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(FileHistoryPath, false))
                {
                    if (key != null)
                    {
                        // The key counts as configuration when it holds any value or subkey; an
                        // empty key alone does not.
                        configurationPresent = key.ValueCount > 0 || key.SubKeyCount > 0;
                        // ProtectedUpToTime is read raw and parsed as a FILETIME. A missing or
                        // unparsable value leaves lastProtectedUtc null, which only matters later
                        // if the target turns out to be connected.
                        lastProtectedUtc = ReadFileTime(key.GetValue("ProtectedUpToTime", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                        // Hint collection fails on too many hints or on a subkey that cannot be
                        // opened, and that makes the whole File History read Unknown.
                        if (!CollectTargetHints(key, hints, 0, token))
                        {
                            return BackupActivityState.Unknown;
                        }
                    }
                }

                // The configuration folder is checked even when the registry key was found,
                // because a file there also marks File History as configured.
                string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string configurationPath = Path.Combine(localApplicationData, "Microsoft", "Windows", "FileHistory", "Configuration");
                if (Directory.Exists(configurationPath))
                {
                    // Only the existence of one file matters, so enumeration stops at the first
                    // entry instead of listing the folder.
                    foreach (string configurationFile in Directory.EnumerateFiles(configurationPath, "*", SearchOption.TopDirectoryOnly))
                    {
                        token.ThrowIfCancellationRequested();
                        configurationPresent = true;
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so Collect reports it as cancelled rather than as
                // unreadable File History.
                throw;
            }
            catch (Exception)
            {
                return BackupActivityState.Unknown;
            }

            // Checked before any target work, so an absent configuration is NotConfigured even
            // when no target hints were found.
            if (!configurationPresent)
            {
                return BackupActivityState.NotConfigured;
            }

            // Connection is decided before the timestamp, so a disconnected target reports
            // Disconnected even when no last-protected time exists.
            bool? targetConnected = DetermineTargetConnected(hints, token);
            if (!targetConnected.HasValue)
            {
                return BackupActivityState.Unknown;
            }
            if (!targetConnected.Value)
            {
                return BackupActivityState.Disconnected;
            }
            if (!lastProtectedUtc.HasValue)
            {
                return BackupActivityState.Unknown;
            }

            return IsRecent(lastProtectedUtc.Value, observedAtUtc)
                ? BackupActivityState.Recent
                : BackupActivityState.NotRecent;
        }

        /// <summary>
        /// Reads the WindowsBackup folder of Task Scheduler through late-bound COM calls and
        /// classifies its tasks. It returns Recent as soon as one enabled task last ran with result
        /// 0 inside the recent window. It returns NotConfigured when the folder holds no tasks, and
        /// Unknown when the task count exceeds its cap. The service, folder and collection objects
        /// are released in the finally block, child objects first.
        /// </summary>
        private static BackupActivityState ReadWindowsBackup(
            DateTime observedAtUtc,
            CancellationToken token)
        {
            object service = null;
            object folder = null;
            object tasks = null;
            try
            {
                token.ThrowIfCancellationRequested();
                // Passing false returns null instead of throwing when the ProgID is not
                // registered. That case is treated as Unknown, not as an absent backup.
                Type scheduleType = Type.GetTypeFromProgID("Schedule.Service", false);
                if (scheduleType == null)
                {
                    return BackupActivityState.Unknown;
                }

                service = Activator.CreateInstance(scheduleType);
                // Connect must succeed before GetFolder can be called on the service.
                Invoke(service, "Connect", BindingFlags.InvokeMethod, new object[0]);
                folder = Invoke(service, "GetFolder", BindingFlags.InvokeMethod,
                    new object[] { "\\Microsoft\\Windows\\WindowsBackup" });
                tasks = Invoke(folder, "GetTasks", BindingFlags.InvokeMethod, new object[] { 1 });
                int count = Convert.ToInt32(Invoke(tasks, "Count", BindingFlags.GetProperty, null),
                    CultureInfo.InvariantCulture);
                // A count above MaximumTaskEntries is Unknown rather than a partial scan.
                if (count < 0 || count > MaximumTaskEntries)
                {
                    return BackupActivityState.Unknown;
                }
                if (count == 0)
                {
                    return BackupActivityState.NotConfigured;
                }

                bool anyEnabled = false;
                bool anyTimestamp = false;
                // Task APIs are one-based. Enabled tasks are aggregated and closed even when evaluation returns early.
                for (int index = 1; index <= count; index++)
                {
                    token.ThrowIfCancellationRequested();
                    object task = Invoke(tasks, "Item", BindingFlags.InvokeMethod, new object[] { index });
                    try
                    {
                        bool enabled = Convert.ToBoolean(Invoke(task, "Enabled", BindingFlags.GetProperty, null),
                            CultureInfo.InvariantCulture);
                        anyEnabled |= enabled;
                        object valueObject = Invoke(task, "LastRunTime", BindingFlags.GetProperty, null);
                        // A missing or non-DateTime last-run value is skipped without marking a
                        // timestamp, so the task contributes only its enabled flag.
                        if (!(valueObject is DateTime))
                        {
                            continue;
                        }
                        // The value is normalized to UTC before the year test and the recency
                        // check.
                        DateTime lastRunUtc = ((DateTime)valueObject).ToUniversalTime();
                        // Last-run values before the year 2000 are skipped the same way, so they
                        // count neither as a timestamp nor as recent activity.
                        if (lastRunUtc.Year < 2000)
                        {
                            continue;
                        }
                        anyTimestamp = true;
                        long lastResult = Convert.ToInt64(Invoke(task, "LastTaskResult", BindingFlags.GetProperty, null),
                            CultureInfo.InvariantCulture);
                        // Disabled tasks, non-zero results and old runs fall through; only an
                        // enabled task with result 0 inside the window ends the loop early.
                        // Example: observed on day 40, a successful run on day 20 is Recent. A run
                        // on day 5 is not, because it is more than 31 days earlier.
                        if (enabled && lastResult == 0L && IsRecent(lastRunUtc, observedAtUtc))
                        {
                            return BackupActivityState.Recent;
                        }
                    }
                    catch (Exception)
                    {
                        // A failure reading any property of one task makes the whole mechanism
                        // Unknown; the finally block still releases that task.
                        return BackupActivityState.Unknown;
                    }
                    finally
                    {
                        ReleaseCom(task);
                    }
                }

                // No task was recent at this point. If some task is enabled but none had a usable
                // timestamp, activity cannot be judged and the result is Unknown. Otherwise the
                // result is NotRecent, including when every task is disabled.
                return anyEnabled && !anyTimestamp ? BackupActivityState.Unknown : BackupActivityState.NotRecent;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (COMException exception)
            {
                // Invoke unwraps the inner COMException, so its ErrorCode is visible here. Either
                // of the two named codes maps to NotConfigured, and every other COM error maps to
                // Unknown.
                const int ScheduledTaskNotFound = unchecked((int)0x80070002);
                const int FolderNotFound = unchecked((int)0x80070003);
                return exception.ErrorCode == ScheduledTaskNotFound
                    || exception.ErrorCode == FolderNotFound
                    ? BackupActivityState.NotConfigured
                    : BackupActivityState.Unknown;
            }
            catch (Exception)
            {
                return BackupActivityState.Unknown;
            }
            finally
            {
                // ReleaseCom skips nulls, so this works after an early return that happened before
                // some of these objects were created.
                ReleaseCom(tasks);
                ReleaseCom(folder);
                ReleaseCom(service);
            }
        }

        /// <summary>
        /// Reports whether cloud accounts are configured and how many of three known shell folders
        /// (Desktop, Personal, My Pictures) lie inside any account's user folder, giving 0 to 3. An
        /// absent or empty accounts key is NotConfigured with zero folders. That satisfies the
        /// FromValues rule that NotConfigured carries no folders.
        /// </summary>
        private static bool ReadCloudCopy(
            out CloudCopyState state,
            out int knownFolders,
            CancellationToken token)
        {
            state = CloudCopyState.Unknown;
            knownFolders = 0;
            var accountFolders = new List<string>();

            try
            {
                token.ThrowIfCancellationRequested();
                using (RegistryKey accounts = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CloudAccountsPath, false))
                {
                    if (accounts == null)
                    {
                        state = CloudCopyState.NotConfigured;
                        return true;
                    }

                    // The account count is checked before any subkey is opened, so more accounts
                    // than the cap fails instead of reading a subset.
                    string[] names = accounts.GetSubKeyNames();
                    if (names.Length > MaximumCloudAccounts)
                    {
                        return false;
                    }
                    foreach (string name in names)
                    {
                        token.ThrowIfCancellationRequested();
                        using (RegistryKey account = accounts.OpenSubKey(name, false))
                        {
                            if (account == null)
                            {
                                // An account subkey that cannot be opened, or that has no
                                // UserFolder value, makes the whole cloud read incomplete.
                                return false;
                            }
                            string folder = account.GetValue("UserFolder", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                            if (string.IsNullOrWhiteSpace(folder))
                            {
                                return false;
                            }
                            // Values are read unexpanded and expanded here, so environment
                            // variables resolve against the current process environment.
                            accountFolders.Add(Environment.ExpandEnvironmentVariables(folder.Trim()));
                        }
                    }
                }

                if (accountFolders.Count == 0)
                {
                    state = CloudCopyState.NotConfigured;
                    return true;
                }

                using (RegistryKey shellFolders = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ShellFoldersPath, false))
                {
                    if (shellFolders == null)
                    {
                        // Accounts exist but the shell-folder key is missing, so overlap cannot be
                        // judged and the read is incomplete.
                        return false;
                    }
                    foreach (string valueName in new[] { "Desktop", "Personal", "My Pictures" })
                    {
                        token.ThrowIfCancellationRequested();
                        string path = shellFolders.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                        if (string.IsNullOrWhiteSpace(path))
                        {
                            // Each of the three value names must exist and be non-blank; otherwise
                            // the whole cloud read is incomplete.
                            return false;
                        }
                        string expanded = Environment.ExpandEnvironmentVariables(path.Trim());
                        foreach (string accountFolder in accountFolders)
                        {
                            // The break counts each shell folder at most once, even when it sits
                            // under several account folders, which keeps the total at 3 or fewer.
                            if (IsSameOrChild(expanded, accountFolder))
                            {
                                knownFolders++;
                                break;
                            }
                        }
                    }
                }

                // Configured is reported even when knownFolders is 0, because accounts exist
                // without any redirected folders.
                state = CloudCopyState.Configured;
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                state = CloudCopyState.Unknown;
                knownFolders = 0;
                return false;
            }
        }

        /// <summary>
        /// Counts uninstall entries whose display name looks like backup software. It reads the
        /// 64-bit and 32-bit machine views and the current user's uninstall key. seen is shared by
        /// all three roots, so the cap applies to their total. Exceeding the cap, or hitting an
        /// unreadable entry, returns false and Collect reports a gap. An entry registered under
        /// more than one root is counted once per root.
        /// </summary>
        private static bool ReadBackupSoftware(
            out int count,
            CancellationToken token)
        {
            count = 0;
            int seen = 0;
            try
            {
                // The 64-bit and 32-bit views are opened separately so that each uninstall list is
                // read under its own view.
                using (RegistryKey machine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey machine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    {
                        if (!ReadSoftwareRoot(machine64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", ref seen, ref count, token))
                        {
                            return false;
                        }
                        if (!ReadSoftwareRoot(machine32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", ref seen, ref count, token))
                        {
                            return false;
                        }
                        if (!ReadSoftwareRoot(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", ref seen, ref count, token))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                count = 0;
                return false;
            }
        }

        /// <summary>
        /// Walks one uninstall key and adds matches to the counters shared with the caller. A
        /// missing uninstall key is not an error and contributes nothing. seen is incremented
        /// before the cap test, so the 1025th entry overall returns false. Entries without a string
        /// DisplayName are counted as seen but never matched.
        /// </summary>
        private static bool ReadSoftwareRoot(RegistryKey root, string path,
            ref int seen, ref int matches, CancellationToken token)
        {
            using (RegistryKey uninstall = root.OpenSubKey(path, false))
            {
                if (uninstall == null) return true;
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    token.ThrowIfCancellationRequested();
                    seen++;
                    if (seen > MaximumSoftwareEntries) return false;
                    using (RegistryKey entry = uninstall.OpenSubKey(name, false))
                    {
                        if (entry == null) return false;
                        string displayName = entry.GetValue("DisplayName", null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                        if (LooksLikeBackupSoftware(displayName)) matches++;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Queries the storage WMI namespace for each physical disk's HealthStatus and counts
        /// failing disks. Status 1 or 2 counts as failing and 0 as not failing. Any other value, a
        /// null status, more than MaximumDrives disks, or no disks at all makes the read
        /// incomplete. Each ManagementObject is disposed as soon as it has been examined.
        /// </summary>
        private static bool ReadFailingDrives(out int failing, CancellationToken token)
        {
            failing = 0;
            int seen = 0;
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    @"root\Microsoft\Windows\Storage", "SELECT HealthStatus FROM MSFT_PhysicalDisk"))
                using (ManagementObjectCollection drives = searcher.Get())
                {
                    foreach (ManagementObject drive in drives)
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested();
                            seen++;
                            if (seen > MaximumDrives || drive["HealthStatus"] == null) return false;
                            ushort status = Convert.ToUInt16(drive["HealthStatus"],
                                CultureInfo.InvariantCulture);
                            if (status == 1 || status == 2) failing++;
                            else if (status != 0) return false;
                        }
                        finally { drive.Dispose(); }
                    }
                }
                // An empty disk list is treated as incomplete, not as zero failing drives.
                return seen > 0;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                failing = 0;
                return false;
            }
        }

        /// <summary>
        /// Recursively gathers string values whose names contain target, drive or volume, compared
        /// case-insensitively, expanding environment variables. Returns false when the hint list
        /// would exceed MaximumTargetHints or a subkey cannot be opened; ReadFileHistory then
        /// reports Unknown. Non-string and blank values are ignored.
        /// </summary>
        private static bool CollectTargetHints(RegistryKey key, IList<string> hints, int depth, CancellationToken token)
        {
            foreach (string valueName in key.GetValueNames())
            {
                token.ThrowIfCancellationRequested();
                if (valueName.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    valueName.IndexOf("drive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    valueName.IndexOf("volume", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // The cap is checked before adding, so the 33rd qualifying value fails the
                        // whole collection rather than being dropped.
                        if (hints.Count >= MaximumTargetHints)
                        {
                            return false;
                        }
                        hints.Add(Environment.ExpandEnvironmentVariables(value.Trim()));
                    }
                }
            }
            // Depth 0 is the File History key itself. Values are read at depths 0, 1 and 2, but
            // subkeys of a depth-2 key are not entered.
            if (depth >= 2)
            {
                return true;
            }
            foreach (string subKeyName in key.GetSubKeyNames())
            {
                token.ThrowIfCancellationRequested();
                using (RegistryKey subKey = key.OpenSubKey(subKeyName, false))
                {
                    if (subKey == null || !CollectTargetHints(subKey, hints, depth + 1, token))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Decides whether any explicit local target among the hints matches a mounted volume. It
        /// returns null when no hint is an explicit target, when WMI lists more than MaximumVolumes
        /// volumes, or when the query fails. It returns true on the first match and false when
        /// targets exist but none matches. Each volume contributes its non-blank DeviceID,
        /// DriveLetter and Name as candidate identifiers.
        /// </summary>
        private static bool? DetermineTargetConnected(
            IEnumerable<string> hints,
            CancellationToken token)
        {
            var explicitTargets = new List<string>();
            foreach (string hint in hints)
            {
                if (IsExplicitLocalTarget(hint))
                {
                    explicitTargets.Add(hint);
                }
            }
            // Hints such as network shares or relative paths are not explicit local targets, so a
            // setup with only those cannot be judged and yields null.
            if (explicitTargets.Count == 0)
            {
                return null;
            }

            var identifiers = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "root\\cimv2", "SELECT DeviceID, DriveLetter, Name FROM Win32_Volume"))
                using (ManagementObjectCollection volumes = searcher.Get())
                {
                    int seen = 0;
                    foreach (ManagementObject volume in volumes)
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested();
                            seen++;
                            if (seen > MaximumVolumes)
                            {
                                return null;
                            }
                            foreach (string propertyName in new[] { "DeviceID", "DriveLetter", "Name" })
                            {
                                string value = Convert.ToString(volume[propertyName], CultureInfo.InvariantCulture);
                                if (!string.IsNullOrWhiteSpace(value))
                                {
                                    identifiers.Add(value.Trim());
                                }
                            }
                        }
                        finally
                        {
                            volume.Dispose();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }

            // Example: target E:\FileHistory matches the DriveLetter identifier E: through the E:\
            // prefix test. The Name identifier E:\ trims to E: and matches the same way.
            foreach (string target in explicitTargets)
            {
                foreach (string identifier in identifiers)
                {
                    if (TargetMatches(target, identifier))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Late-bound member access on a COM object. Unwrapping TargetInvocationException lets
        /// callers catch the underlying COMException and read its ErrorCode. Throwing the inner
        /// exception object this way restarts its stack trace.
        /// </summary>
        private static object Invoke(object target, string member, BindingFlags flags, object[] arguments)
        {
            try
            {
                return target.GetType().InvokeMember(
                    member, flags, null, target, arguments, CultureInfo.InvariantCulture);
            }
            catch (TargetInvocationException exception)
            {
                if (exception.InnerException != null)
                {
                    throw exception.InnerException;
                }
                throw;
            }
        }

        /// <summary>
        /// Releases every runtime-callable-wrapper reference to a COM object, so Task Scheduler
        /// objects are freed without waiting for finalization. Null and non-COM values are ignored,
        /// and the object must not be used afterwards.
        /// </summary>
        private static void ReleaseCom(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.FinalReleaseComObject(value);
            }
        }

        /// <summary>
        /// Interprets a registry value as a FILETIME. A binary value uses its first eight bytes as
        /// an Int64 in the machine's byte order, and other values go through Convert.ToInt64, so a
        /// numeric value also works. Zero, negative, too-short or unconvertible input yields null
        /// instead of an exception.
        /// </summary>
        private static DateTime? ReadFileTime(object value)
        {
            try
            {
                if (value == null)
                {
                    return null;
                }
                long ticks;
                byte[] rawBytes = value as byte[];
                if (rawBytes != null)
                {
                    if (rawBytes.Length < 8)
                    {
                        return null;
                    }
                    ticks = BitConverter.ToInt64(rawBytes, 0);
                }
                else
                {
                    ticks = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                if (ticks <= 0)
                {
                    return null;
                }
                return DateTime.FromFileTimeUtc(ticks);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Converts both times to UTC and accepts activity from 31 days before the observation up
        /// to one day after it, with both ends inclusive. Local and Unspecified kinds are treated
        /// as local time by ToUniversalTime. Example: observed at day 100 noon, activity at day 69
        /// noon counts, but one second earlier does not. Activity at day 101 noon counts, but one
        /// second later does not.
        /// </summary>
        internal static bool IsRecent(DateTime activityUtc, DateTime observedAtUtc)
        {
            DateTime activity = activityUtc.Kind == DateTimeKind.Utc
                ? activityUtc
                : activityUtc.ToUniversalTime();
            DateTime observed = observedAtUtc.Kind == DateTimeKind.Utc
                ? observedAtUtc
                : observedAtUtc.ToUniversalTime();
            return activity <= observed.AddDays(1) && activity >= observed.Subtract(RecentWindow);
        }

        /// <summary>
        /// Case-insensitive substring test for three spellings of backup. A name such as "Cloud
        /// Backup Tool" matches, and a blank name never does.
        /// </summary>
        private static bool LooksLikeBackupSoftware(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string value = name.Trim().ToLowerInvariant();
            return value.Contains("backup") || value.Contains("back-up") ||
                value.Contains("back up");
        }

        /// <summary>
        /// Accepts two forms only. The first is a drive-letter path such as D:\ or D:/ followed by
        /// anything. The second is a volume GUID path \\?\Volume{guid} that ends at the closing
        /// brace or continues with a separator. A bare D: is rejected because a third character
        /// must be a separator.
        /// </summary>
        private static bool IsExplicitLocalTarget(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            string item = value.Trim();
            if (item.Length >= 3 && char.IsLetter(item[0]) && item[1] == ':' &&
                (item[2] == '\\' || item[2] == '/'))
            {
                return true;
            }
            const string prefix = @"\\?\Volume{";
            if (!item.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            int closeBrace = item.IndexOf('}', prefix.Length);
            Guid unused;
            // closeBrace > prefix.Length rejects empty braces. When no brace follows, IndexOf
            // returns -1, which fails the same test.
            return closeBrace > prefix.Length &&
                Guid.TryParse(item.Substring(prefix.Length, closeBrace - prefix.Length), out unused) &&
                (closeBrace == item.Length - 1 || item[closeBrace + 1] == '\\' || item[closeBrace + 1] == '/');
        }

        /// <summary>
        /// Both sides lose trailing separators; the target must then equal the identifier or start
        /// with it plus a separator, compared case-insensitively. Identifiers that trim to empty
        /// never match, so a lone separator cannot match every path.
        /// </summary>
        private static bool TargetMatches(string target, string identifier)
        {
            string exact = target.Trim().TrimEnd('\\', '/');
            string root = identifier.Trim().TrimEnd('\\', '/');
            return root.Length > 0 && (
                string.Equals(exact, root, StringComparison.OrdinalIgnoreCase) ||
                exact.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase) ||
                exact.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Normalizes both paths with Path.GetFullPath and compares them case-insensitively.
        /// Example: C:\U\Cloud\Desktop is a child of C:\U\Cloud, but C:\U\CloudX is not, because
        /// the root must be followed by a backslash. Any path error counts as no match.
        /// </summary>
        private static bool IsSameOrChild(string path, string root)
        {
            try
            {
                string fullPath = Path.GetFullPath(path).TrimEnd('\\');
                string fullRoot = Path.GetFullPath(root).TrimEnd('\\');
                return string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase) ||
                    fullPath.StartsWith(fullRoot + "\\", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Normalizes limitation text: blank input becomes a fixed fallback message, and other text
        /// is trimmed and cut to its first 256 characters.
        /// </summary>
        internal static string Limit(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Backup-protection evidence was unavailable.";
            }

            string trimmed = value.Trim();
            return trimmed.Length <= 256 ? trimmed : trimmed.Substring(0, 256);
        }
    }

    internal static class BackupProtectionRule
    {
        /// <summary>
        /// A null or unreadable snapshot, or one whose state is Unknown, gives could_not_check.
        /// Otherwise the state selects one of four fixed results, and RecentBackup is the only
        /// healthy outcome. NoConfirmedBackupFailingDrive gets confirmed confidence, while
        /// DisconnectedBackup and NoConfirmedBackup get high.
        /// </summary>
        internal static EssentialCheckResult Evaluate(
            DateTime observedAtUtc,
            BackupProtectionSnapshot snapshot)
        {
            // Round-trip "o" format in UTC gives every result the same culture-independent
            // timestamp text.
            string observed = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            if (snapshot == null || !snapshot.Readable ||
                snapshot.State == BackupProtectionState.Unknown)
            {
                // A null snapshot has no Limitation, so a fixed text is used in its place.
                return Result(
                    observed,
                    "could_not_check",
                    "information",
                    "unknown",
                    "A protecção por cópia de segurança não pôde ser verificada",
                    "Uma ou mais fontes de configuração, actividade ou contexto local ficaram incompletas.",
                    snapshot == null ? "No evidence." : snapshot.Limitation,
                    "Não assumas que existe ou não existe uma cópia recuperável a partir desta leitura.",
                    new List<EssentialEvidence> { Item("Completude da leitura", "Unknown", "Read-only backup metadata aggregate") });
            }

            List<EssentialEvidence> evidence = Evidence(snapshot);
            if (snapshot.State == BackupProtectionState.RecentBackup)
            {
                return Result(observed, "healthy", "healthy", "confirmed",
                    "Foi observada actividade recente de cópia de segurança",
                    "O Windows confirmou configuração activa e actividade bem-sucedida recente de File History ou Windows Backup.",
                    snapshot.Limitation,
                    "Confirma periodicamente uma restauração de teste; actividade recente não prova que todos os ficheiros sejam recuperáveis.",
                    evidence);
            }
            if (snapshot.State == BackupProtectionState.DisconnectedBackup)
            {
                return Result(observed, "attention", "high", "high",
                    "Uma cópia de segurança configurada está desligada",
                    "O File History está configurado, mas o destino local explícito não está ligado; ficheiros alterados podem não estar a receber novas cópias.",
                    snapshot.Limitation,
                    "Liga o destino configurado e confirma nova actividade antes de apagar ou mover os originais.",
                    evidence);
            }
            if (snapshot.State == BackupProtectionState.NoConfirmedBackupFailingDrive)
            {
                return Result(observed, "attention", "high", "confirmed",
                    "Há um disco em falha sem cópia recente confirmada",
                    "O Windows reporta pelo menos um disco degradado e nenhuma cópia de segurança recente foi confirmada. Isto não prova que os dados já estejam perdidos.",
                    snapshot.Limitation,
                    "Copia primeiro os ficheiros insubstituíveis para um destino independente e verifica-os noutro dispositivo.",
                    evidence);
            }
            // Any readable state not handled above, which includes NoConfirmedBackup, falls
            // through to this result.
            return Result(observed, "attention", "high", "high",
                "Não foi confirmada uma cópia de segurança recente",
                "File History e Windows Backup não forneceram actividade recente confirmada. Cloud sync e software instalado não contam, por si só, como cópia recuperável.",
                snapshot.Limitation,
                "Configura uma cópia para um destino independente e verifica uma restauração de teste; não apagues os originais antes disso.",
                evidence);
        }

        /// <summary>
        /// Every readable result carries these same seven items. Enum states are exported by name
        /// and counts as invariant-culture numbers, so no paths or product names appear.
        /// </summary>
        private static List<EssentialEvidence> Evidence(BackupProtectionSnapshot snapshot)
        {
            return new List<EssentialEvidence>
            {
                Item("Estado da protecção", snapshot.State.ToString(), "Backup metadata correlation"),
                Item("File History", snapshot.FileHistory.ToString(), "File History metadata aggregate"),
                Item("Windows Backup", snapshot.WindowsBackup.ToString(), "Task Scheduler aggregate"),
                Item("Cloud sync", snapshot.CloudCopy.ToString(), "Cloud account configuration aggregate"),
                Item("Pastas conhecidas em cloud", snapshot.CloudKnownFolders, "Known-folder redirection count"),
                Item("Software de backup instalado", snapshot.BackupSoftwareProducts, "Installed-software aggregate"),
                Item("Discos em falha", snapshot.FailingDrives, "Physical-disk health aggregate")
            };
        }

        /// <summary>
        /// Invariant culture keeps counts free of locale-specific digit formatting.
        /// </summary>
        private static EssentialEvidence Item(string label, int value, string source)
        {
            return Item(label, value.ToString(CultureInfo.InvariantCulture), source);
        }

        private static EssentialEvidence Item(string label, string value, string source)
        {
            return new EssentialEvidence { label = label, value = value, source = source };
        }

        /// <summary>
        /// All results share the id backup_protection and the area security; only the passed fields
        /// vary.
        /// </summary>
        private static EssentialCheckResult Result(
            string timestamp,
            string outcome,
            string severity,
            string confidence,
            string title,
            string summary,
            string limitation,
            string action,
            List<EssentialEvidence> evidence)
        {
            return new EssentialCheckResult
            {
                id = "backup_protection",
                area = "security",
                outcome = outcome,
                severity = severity,
                confidence = confidence,
                title = title,
                summary = summary,
                limitation = limitation,
                recommendedAction = action,
                observedAtUtc = timestamp,
                evidence = evidence
            };
        }
    }
}
