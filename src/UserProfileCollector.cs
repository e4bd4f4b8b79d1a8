/*
 * Decides whether the current Windows user is running on their registered profile, a temporary
 * profile, or one that failed to load. Collect gets the user's SID, the loaded profile folder and
 * the boot time. It reads the registered ProfileImagePath for that SID, preferring a .bak key, and
 * counts this user's User Profiles Service events logged since boot. FromValues turns the path
 * comparison and the event counts into a state. Missing, contradictory or over-cap evidence
 * becomes a Gap, and only counts, the state and a backup-key flag leave the collector.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>
    /// Aggregate result for the user-profile check. Gap snapshots have zero counts, no backup flag
    /// and State Unknown.
    /// </summary>
    internal sealed class UserProfileSnapshot
    {
        public bool Readable;
        public UserProfileState State;
        public int TemporaryEvents;
        public int LoadFailureEvents;
        public bool BackupProfileKey;
        public string Limitation;
        public static UserProfileSnapshot Gap(string limitation)
        {
            return new UserProfileSnapshot { Readable = false,
                State = UserProfileState.Unknown,
                Limitation = UserProfileCollector.Limit(limitation) };
        }
    }

    internal static class UserProfileCollector
    {
        /// <summary>
        /// Limits both the number of events ReadEvents scans and the combined event count that
        /// FromValues accepts.
        /// </summary>
        private const int EventCap = 100;
        private const string ProfileListPath =
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        private const string ProviderName = "Microsoft-Windows-User Profiles Service";

        internal static UserProfileSnapshot Collect(CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return UserProfileSnapshot.Gap("User-profile collection was cancelled.");
            try {
                string sid;
                // The SID comes from the process token, so it identifies the account this code
                // runs under.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    sid = identity == null || identity.User == null ? null : identity.User.Value;
                string profileRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                DateTime? bootTime = ReadBootTime(token);
                // All three values are required: the SID selects the registry key and filters
                // events, and the boot time bounds the event query.
                if (string.IsNullOrWhiteSpace(sid) || string.IsNullOrWhiteSpace(profileRoot) || !bootTime.HasValue)
                    return UserProfileSnapshot.Gap("The current profile identity or session boundary was unavailable.");
                RegistryEvidence registry = ReadRegistry(sid, token);
                EventEvidence events = ReadEvents(sid, bootTime.Value, token);
                if (!registry.Readable || string.IsNullOrWhiteSpace(registry.RegisteredPath) || !events.Readable)
                    return UserProfileSnapshot.Gap("Profile registration or event evidence was incomplete.");
                bool pathsMatch;
                // A comparison that throws gives a Gap. This keeps an invalid path from being
                // mistaken for a mismatch.
                if (!TryComparePaths(profileRoot, registry.RegisteredPath, out pathsMatch))
                    return UserProfileSnapshot.Gap("Profile paths could not be compared safely.");
                return FromValues(true, pathsMatch, registry.BackupKey, events.Temporary, events.LoadFailed);
            } catch (OperationCanceledException) {
                return UserProfileSnapshot.Gap("User-profile collection was cancelled.");
            } catch (Exception) {
                return UserProfileSnapshot.Gap("User-profile evidence could not be read.");
            }
        }

        /// <summary>
        /// If the paths match with no events, the state is Normal. Matching paths with any event is
        /// a contradiction and gives a Gap. If the paths differ, temporary events win, for example
        /// 2 temporary and 1 load failure gives Temporary, and 0 and 3 gives LoadFailed. Differing
        /// paths with no events give a Gap. A negative count, or a sum above 100 such as 60 plus
        /// 41, also gives a Gap.
        /// </summary>
        internal static UserProfileSnapshot FromValues(
            bool readable, bool pathsMatch, bool backupKey,
            int temporaryEvents, int loadFailureEvents)
        {
            if (!readable || temporaryEvents < 0 || loadFailureEvents < 0
                || temporaryEvents + loadFailureEvents > EventCap)
                return UserProfileSnapshot.Gap("User-profile evidence was incomplete or outside the bounded limit.");
            UserProfileState state;
            if (pathsMatch) {
                if (temporaryEvents > 0 || loadFailureEvents > 0)
                    return UserProfileSnapshot.Gap("Profile path and current-session event evidence contradicted each other.");
                state = UserProfileState.Normal;
            } else if (temporaryEvents > 0) {
                state = UserProfileState.Temporary;
            } else if (loadFailureEvents > 0) {
                state = UserProfileState.LoadFailed;
            } else {
                return UserProfileSnapshot.Gap("A profile-path mismatch had no current-session event corroboration.");
            }
            return new UserProfileSnapshot { Readable = true,
                State = state, TemporaryEvents = temporaryEvents,
                LoadFailureEvents = loadFailureEvents,
                BackupProfileKey = backupKey,
                Limitation = "Only aggregate current-session profile state, event counts and backup-key presence were retained; SID, account, paths and event messages were not exported." };
        }

        /// <summary>
        /// Expects exactly one Win32_OperatingSystem row. No rows, a second row or a blank value
        /// returns null, and a value that fails to convert throws into Collect's generic catch.
        /// </summary>
        private static DateTime? ReadBootTime(CancellationToken token)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                @"root\cimv2", "SELECT LastBootUpTime FROM Win32_OperatingSystem")) {
                using (ManagementObjectCollection results = searcher.Get()) {
                    int count = 0;
                    DateTime? bootTime = null;
                    foreach (ManagementObject item in results) {
                        try {
                            token.ThrowIfCancellationRequested();
                            count++;
                            if (count > 1) return null;
                            string raw = Convert.ToString(item["LastBootUpTime"],
                                CultureInfo.InvariantCulture);
                            if (string.IsNullOrWhiteSpace(raw)) return null;
                            // Converted to UTC because ReadEvents formats the boundary with a Z
                            // suffix.
                            bootTime = ManagementDateTimeConverter.ToDateTime(raw).ToUniversalTime();
                        } finally { item.Dispose(); }
                    }
                    return count == 1 ? bootTime : null;
                }
            }
        }

        /// <summary>
        /// Opens ProfileList in the 64-bit view. The .bak key for the SID is read in preference to
        /// the plain SID key whenever it exists. Readable is set only when a String or ExpandString
        /// ProfileImagePath value holds non-blank text. A missing ProfileList or key leaves the
        /// evidence unreadable, not failed.
        /// </summary>
        private static RegistryEvidence ReadRegistry(string sid, CancellationToken token)
        {
            RegistryEvidence evidence = new RegistryEvidence();
            using (RegistryKey localMachine = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey profiles = localMachine.OpenSubKey(ProfileListPath, false)) {
                token.ThrowIfCancellationRequested();
                if (profiles == null) return evidence;
                // The backup key is opened first and disposed in the outer finally. The plain key
                // is disposed in the inner finally, even on an early return.
                RegistryKey backup = profiles.OpenSubKey(sid + ".bak", false);
                try {
                    RegistryKey current = profiles.OpenSubKey(sid, false);
                    try {
                        evidence.BackupKey = backup != null;
                        RegistryKey selected = backup ?? current;
                        if (selected == null) return evidence;
                        // The value name is matched without regard to case, and the name is then
                        // used with its stored casing.
                        string valueName = FindValueName(selected, "ProfileImagePath");
                        if (valueName == null) return evidence;
                        // Other value kinds, such as DWord or Binary, leave the evidence
                        // unreadable.
                        RegistryValueKind kind = selected.GetValueKind(valueName);
                        if (kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString)
                            return evidence;
                        // The value is read unexpanded and then expanded only for ExpandString, so
                        // a plain String is never expanded.
                        string raw = Convert.ToString(selected.GetValue(valueName, null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames), CultureInfo.InvariantCulture);
                        if (string.IsNullOrWhiteSpace(raw)) return evidence;
                        evidence.RegisteredPath = kind == RegistryValueKind.ExpandString
                            ? Environment.ExpandEnvironmentVariables(raw.Trim()) : raw.Trim();
                        evidence.Readable = !string.IsNullOrWhiteSpace(evidence.RegisteredPath);
                        return evidence;
                    } finally { if (current != null) current.Dispose(); }
                } finally { if (backup != null) backup.Dispose(); }
            }
        }

        /// <summary>
        /// Filters the Application log by provider, five event IDs and time since boot, reading
        /// newest first. IDs 1511 and 1515 count as temporary, and the other three as load
        /// failures. Only records whose user SID matches are counted, but records from every user
        /// count toward the scan cap.
        /// </summary>
        private static EventEvidence ReadEvents(string sid, DateTime bootTimeUtc, CancellationToken token)
        {
            EventEvidence evidence = new EventEvidence();
            string boundary = bootTimeUtc.ToUniversalTime().ToString(
                "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            string query = "*[System[Provider[@Name='" + ProviderName + "'] and "
                + "(EventID=1500 or EventID=1502 or EventID=1508 or EventID=1511 or EventID=1515) and "
                + "TimeCreated[@SystemTime>='" + boundary + "']]]";
            EventLogQuery logQuery = new EventLogQuery(
                "Application", PathType.LogName, query) { ReverseDirection = true };
            using (EventLogReader reader = new EventLogReader(logQuery)) {
                int scanned = 0;
                while (true) {
                    token.ThrowIfCancellationRequested();
                    using (EventRecord record = reader.ReadEvent()) {
                        // A null record marks the end of the results. This is the only path that
                        // sets Readable.
                        if (record == null) { evidence.Readable = true; return evidence; }
                        scanned++;
                        // The 101st record returns unreadable evidence, which Collect turns into a
                        // Gap instead of a partial count.
                        if (scanned > EventCap) return evidence;
                        string userSid = null;
                        try {
                            // If reading UserId throws, the record is treated as having no SID and
                            // is skipped.
                            userSid = record.UserId == null ? null : record.UserId.Value;
                        } catch (Exception) { userSid = null; }
                        if (!string.Equals(userSid, sid, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (record.Id == 1511 || record.Id == 1515)
                            evidence.Temporary++;
                        else
                            evidence.LoadFailed++;
                    }
                }
            }
        }

        private static bool TryComparePaths(string left, string right, out bool equal)
        {
            equal = false;
            try {
                string expandedLeft = Path.GetFullPath(left)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string expandedRight = Path.GetFullPath(right)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                equal = string.Equals(expandedLeft, expandedRight, StringComparison.OrdinalIgnoreCase);
                return true;
            } catch (Exception) { return false; }
        }

        private static string FindValueName(RegistryKey key, string expected)
        {
            foreach (string name in key.GetValueNames())
                if (string.Equals(name, expected, StringComparison.OrdinalIgnoreCase))
                    return name;
            return null;
        }

        /// <summary>
        /// Gives a fixed message for a blank input. Otherwise it trims the text and cuts it to 256
        /// characters.
        /// </summary>
        internal static string Limit(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "User-profile evidence was unavailable.";
            string trimmed = value.Trim();
            return trimmed.Length <= 256 ? trimmed : trimmed.Substring(0, 256);
        }

        /// <summary>
        /// Registry result. Readable is true only when RegisteredPath holds non-blank text.
        /// </summary>
        private sealed class RegistryEvidence { public bool Readable; public string RegisteredPath; public bool BackupKey; }
        /// <summary>
        /// Event result. Readable is true only when the reader reached the end within the cap.
        /// </summary>
        private sealed class EventEvidence { public bool Readable; public int Temporary; public int LoadFailed; }
    }
}
