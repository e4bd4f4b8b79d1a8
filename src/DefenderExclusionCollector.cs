/*
 * Counts Defender exclusions from the local and policy registry trees and classifies the active
 * antivirus provider, keeping only aggregates. Collect reads Paths, Processes and Extensions under
 * both roots into separate lists. It then asks Windows Security Center and the Defender status
 * class which provider is active, and merges the lists so that a policy entry replaces an equal
 * local one. FromEntries counts the merged entries by kind, source and breadth. Any unreadable
 * source, exceeded cap, value outside the allow-list or ambiguous provider turns the whole result
 * into a Gap snapshot instead of a partial count.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading;

namespace Lordalix.PcDiagnostics.Engine
{
    internal static class DefenderExclusionCollector
    {
        /// <summary>
        /// Shared cap. ReadKind fails once one root's list already holds this many entries,
        /// FromEntries gaps on the 65th entry, and CountsValid rejects any total above it.
        /// </summary>
        internal const int MaximumExclusions = 64;
        /// <summary>
        /// A Security Center query returning more rows than this makes the provider Unknown.
        /// </summary>
        private const int MaximumProducts = 16;
        /// <summary>
        /// Root of the locally configured exclusions, which is read first. ReadKind appends the
        /// Paths, Processes or Extensions child name to it.
        /// </summary>
        private const string LocalRoot = "SOFTWARE\\Microsoft\\Windows Defender\\Exclusions";
        /// <summary>
        /// Policy root, read second. Its entries replace equal local entries in Merge.
        /// </summary>
        private const string PolicyRoot = "SOFTWARE\\Policies\\Microsoft\\Windows Defender\\Exclusions";

        internal static DefenderExclusionSnapshot Collect(CancellationToken token)
        {
            // Returning early here avoids opening the registry or WMI at all when cancellation was
            // already requested.
            if (token.IsCancellationRequested) return DefenderExclusionSnapshot.Gap("Defender exclusion collection was cancelled.");
            try
            {
                var local = new List<DefenderExclusionInput>();
                var policy = new List<DefenderExclusionInput>();
                // The 64-bit view is requested so that a 32-bit process reads the same keys as a
                // 64-bit one, not the redirected WOW6432Node copies.
                using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // This check short-circuits, so a failed local read skips the policy read.
                    // Either failure gives a Gap, which means partially filled lists are never
                    // counted.
                    if (!ReadTree(machine, LocalRoot, DefenderExclusionSource.LocalConfiguration, local, token) ||
                        !ReadTree(machine, PolicyRoot, DefenderExclusionSource.Policy, policy, token))
                        return DefenderExclusionSnapshot.Gap("One or more Defender exclusion sources were unreadable or malformed.");
                }
                // ReadProvider does not catch Security Center connection or query errors. They
                // reach the generic catch below and become a Gap.
                var provider = ReadProvider(token);
                if (provider == DefenderProviderKind.Unknown)
                    return DefenderExclusionSnapshot.Gap("The active antivirus provider context was incomplete or ambiguous.");
                var merged = Merge(local, policy);
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Downloads is built as the profile folder plus Downloads, for example C:\Users\A
                // becomes C:\Users\A\Downloads. When the profile is blank it stays null, and
                // PathsEqual then never matches it.
                var downloads = string.IsNullOrWhiteSpace(profile) ? null : System.IO.Path.Combine(profile, "Downloads");
                // Readable is passed as true because both registry trees were read without failure
                // to reach this point.
                return FromEntries(true, provider, merged, profile, downloads);
            }
            catch (OperationCanceledException) { return DefenderExclusionSnapshot.Gap("Defender exclusion collection was cancelled."); }
            catch (Exception) { return DefenderExclusionSnapshot.Gap("Defender exclusion evidence could not be read."); }
        }

        /// <summary>
        /// Builds the counts from supplied entries, so it can run without the registry. A false
        /// readable flag or an Unknown provider returns a Gap before any entry is examined. A null
        /// sequence gives a readable snapshot whose counts are all zero.
        /// </summary>
        internal static DefenderExclusionSnapshot FromEntries(bool readable, DefenderProviderKind provider, IEnumerable<DefenderExclusionInput> entries, string userProfile, string downloads)
        {
            if (!readable || provider == DefenderProviderKind.Unknown)
                return DefenderExclusionSnapshot.Gap("Defender exclusion or provider evidence was incomplete.");
            var result = new DefenderExclusionSnapshot();
            result.Readable = true;
            result.Provider = provider;
            result.Limitation = "Only aggregate exclusion kind, source, breadth and provider-class state were retained; exclusion values, resolved paths, process names, extensions, hashes, usernames, provider identities and registry paths were not exported.";
            if (entries != null) foreach (var entry in entries)
            {
                // The cap is tested before the increment, so 64 entries pass with TotalExclusions
                // 64 and the 65th returns a Gap. A null entry or a blank value also fails the
                // whole snapshot instead of being skipped.
                if (entry == null || string.IsNullOrWhiteSpace(entry.Value) || result.TotalExclusions >= MaximumExclusions)
                    return DefenderExclusionSnapshot.Gap("Defender exclusion evidence was malformed or exceeded its bounded cap.");
                result.TotalExclusions++;
                // Each entry lands in exactly one kind counter. An enum value outside the three
                // listed ones ends the call with a Gap, even when earlier entries were already
                // counted.
                if (entry.Kind == DefenderExclusionKind.Path) result.PathExclusions++;
                else if (entry.Kind == DefenderExclusionKind.Process) result.ProcessExclusions++;
                else if (entry.Kind == DefenderExclusionKind.Extension) result.ExtensionExclusions++;
                else return DefenderExclusionSnapshot.Gap("A Defender exclusion kind was outside the allow-list.");
                // Source is checked the same way, so the local and policy counts together always
                // cover every counted entry.
                if (entry.Source == DefenderExclusionSource.LocalConfiguration) result.LocalExclusions++;
                else if (entry.Source == DefenderExclusionSource.Policy) result.PolicyExclusions++;
                else return DefenderExclusionSnapshot.Gap("A Defender exclusion source was outside the allow-list.");
                // Breadth is counted independently of kind and source, so BroadExclusions can
                // overlap any of the other counters.
                if (IsBroad(entry, userProfile, downloads)) result.BroadExclusions++;
            }
            // This rechecks the sums and ranges that the loop builds up, as a final guard before
            // the snapshot is returned.
            if (!CountsValid(result)) return DefenderExclusionSnapshot.Gap("Defender exclusion aggregate counts were inconsistent.");
            return result;
        }

        /// <summary>
        /// Reads the three child keys in a fixed order and stops at the first failure. The list may
        /// therefore be partly filled when false is returned, and Collect discards it in that case.
        /// </summary>
        private static bool ReadTree(RegistryKey machine, string rootPath, DefenderExclusionSource source, IList<DefenderExclusionInput> entries, CancellationToken token)
        {
            return ReadKind(machine, rootPath, "Paths", DefenderExclusionKind.Path, source, entries, token) &&
                   ReadKind(machine, rootPath, "Processes", DefenderExclusionKind.Process, source, entries, token) &&
                   ReadKind(machine, rootPath, "Extensions", DefenderExclusionKind.Extension, source, entries, token);
        }

        /// <summary>
        /// Exclusions are taken from the value names of the child key, and the value data is never
        /// read.
        /// </summary>
        private static bool ReadKind(RegistryKey machine, string rootPath, string child, DefenderExclusionKind kind, DefenderExclusionSource source, IList<DefenderExclusionInput> entries, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Cancellation is rethrown so that Collect reports it as cancellation. Any other
            // error, such as denied access, makes this source unreadable.
            try
            {
                using (var key = machine.OpenSubKey(rootPath + "\\" + child, false))
                {
                    // A missing child key means the kind has no exclusions under this root, not a
                    // failure.
                    if (key == null) return true;
                    foreach (var rawName in key.GetValueNames())
                    {
                        token.ThrowIfCancellationRequested();
                        // The cap is checked against the list shared by all three kinds of one
                        // root. A blank name, or a list already holding 64 entries, fails the
                        // whole source.
                        if (string.IsNullOrWhiteSpace(rawName) || entries.Count >= MaximumExclusions) return false;
                        // Value keeps the trimmed raw text, which AddOrReplace uses for
                        // deduplication. ResolvedValue expands %VAR% references, for example
                        // %USERPROFILE%\Downloads, for IsBroad.
                        var value = rawName.Trim();
                        AddOrReplace(entries, new DefenderExclusionInput
                        {
                            Kind = kind,
                            Source = source,
                            Value = value,
                            ResolvedValue = Environment.ExpandEnvironmentVariables(value)
                        });
                    }
                    return true;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Adds local entries first and policy entries second. A duplicate policy entry therefore
        /// overwrites its local twin in place and keeps the local position. For example, local Path
        /// C:\Tools and policy Path c:\tools merge into one Policy entry.
        /// </summary>
        internal static IList<DefenderExclusionInput> Merge(IEnumerable<DefenderExclusionInput> local, IEnumerable<DefenderExclusionInput> policy)
        {
            var result = new List<DefenderExclusionInput>();
            AddAll(result, local);
            AddAll(result, policy);
            // Returned read-only, so callers cannot add entries after deduplication.
            return result.AsReadOnly();
        }

        /// <summary>
        /// A null source is skipped. Null or blank items are dropped silently here, whereas
        /// ReadKind and FromEntries treat them as failures.
        /// </summary>
        private static void AddAll(IList<DefenderExclusionInput> target, IEnumerable<DefenderExclusionInput> source)
        {
            if (source == null) return;
            foreach (var item in source) if (item != null && !string.IsNullOrWhiteSpace(item.Value)) AddOrReplace(target, item);
        }

        /// <summary>
        /// Linear search for each add, so n entries cost up to n squared comparisons. Matching uses
        /// kind plus the case-insensitive raw Value, not ResolvedValue, so %SystemDrive%\X and C:\X
        /// stay separate entries.
        /// </summary>
        private static void AddOrReplace(IList<DefenderExclusionInput> entries, DefenderExclusionInput candidate)
        {
            for (var index = 0; index < entries.Count; index++)
            {
                var existing = entries[index];
                if (existing.Kind != candidate.Kind || !string.Equals(existing.Value, candidate.Value, StringComparison.OrdinalIgnoreCase)) continue;
                // Policy wins equality without copying redundant local and
                // policy exclusions into the aggregate count.
                if (candidate.Source == DefenderExclusionSource.Policy) entries[index] = candidate;
                // A local candidate never replaces anything, so among equal entries the first
                // local one stays. For policy duplicates, the last one seen is kept.
                return;
            }
            entries.Add(candidate);
        }

        /// <summary>
        /// Classifies the active provider from Security Center AntiVirusProduct rows by resolving
        /// each distinct display name to enabled or disabled. A blank name, an undecidable state,
        /// more than 16 rows, or Defender and a third-party product both active yields Unknown.
        /// Otherwise an active third-party product gives ThirdParty, Defender alone gives
        /// MicrosoftDefender, and no enabled product gives NoActiveProvider.
        /// </summary>
        private static DefenderProviderKind ReadProvider(CancellationToken token)
        {
            bool? defenderRealtime;
            string defenderMode;
            // Defender's own status is read first and passed into ResolveState. If that read
            // fails, both values stay null and only productState decides.
            ReadDefenderStatus(token, out defenderRealtime, out defenderMode);
            var defenderActive = false;
            var thirdPartyActive = 0;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var count = 0;
            var scope = new ManagementScope(@"\\.\root\SecurityCenter2");
            scope.Connect();
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT displayName, productState FROM AntiVirusProduct")))
            using (var collection = searcher.Get())
            {
                // The using on each row disposes it even when the loop returns early.
                foreach (ManagementBaseObject item in collection) using (item)
                {
                    token.ThrowIfCancellationRequested();
                    // Rows are counted before duplicate names are skipped, so the 17th row makes
                    // the result Unknown even when names repeat.
                    if (++count > MaximumProducts) return DefenderProviderKind.Unknown;
                    var name = Text(item["displayName"]);
                    if (string.IsNullOrWhiteSpace(name)) return DefenderProviderKind.Unknown;
                    // Repeated display names are skipped, so only the first row for a given name
                    // decides that name's state.
                    if (!names.Add(name)) continue;
                    var enabled = ResolveState(name, item["productState"], defenderRealtime, defenderMode);
                    if (!enabled.HasValue) return DefenderProviderKind.Unknown;
                    if (!enabled.Value) continue;
                    if (IsDefender(name)) defenderActive = true; else thirdPartyActive++;
                }
            }
            // Defender and a third-party product both reporting enabled is treated as ambiguous,
            // not as either class.
            if (defenderActive && thirdPartyActive > 0) return DefenderProviderKind.Unknown;
            if (thirdPartyActive > 0) return DefenderProviderKind.ThirdParty;
            return defenderActive ? DefenderProviderKind.MicrosoftDefender : DefenderProviderKind.NoActiveProvider;
        }

        /// <summary>
        /// Uses only the first MSFT_MpComputerStatus row. Any failure other than cancellation
        /// resets both outputs to null, so callers fall back to productState.
        /// </summary>
        private static void ReadDefenderStatus(CancellationToken token, out bool? realtime, out string mode)
        {
            realtime = null;
            mode = null;
            try
            {
                var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Defender");
                scope.Connect();
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT RealTimeProtectionEnabled, AMRunningMode FROM MSFT_MpComputerStatus")))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementBaseObject item in collection) using (item)
                    {
                        token.ThrowIfCancellationRequested();
                        // A missing property leaves realtime null instead of false, which keeps
                        // the Defender shortcut in ResolveState from firing.
                        if (item["RealTimeProtectionEnabled"] != null)
                            realtime = Convert.ToBoolean(item["RealTimeProtectionEnabled"], CultureInfo.InvariantCulture);
                        mode = Text(item["AMRunningMode"]);
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { realtime = null; mode = null; }
        }

        /// <summary>
        /// Returns true for enabled, false for disabled and null for undecidable. A passive
        /// Defender mode wins even when realtime is reported on. For the bitmask, bits 8 to 15
        /// decide: 0x061000 gives 0x10 and true, 0x060000 gives 0 and false, 0x061100 gives 0x11
        /// and null. Values above 0x00FFFFFF and inputs that fail to convert, such as non-numeric
        /// text, also give null.
        /// </summary>
        private static bool? ResolveState(string name, object raw, bool? defenderRealtime, string defenderMode)
        {
            // MsMpEng exposes a more current aggregate engine state than
            // SecurityCenter2's classic bitmask on some systems. This check
            // may only apply to the explicit Defender provider class, and any
            // unknown/passive/non-normal status falls back to the existing
            // bounded SecurityCenter2 interpretation.
            if (IsDefender(name) && IsPassive(defenderMode))
                return false;
            // A Defender row with a known realtime flag but a mode that is neither blank, Normal
            // nor passive skips this shortcut and uses the productState bits.
            if (IsDefender(name) && defenderRealtime.HasValue &&
                (string.IsNullOrWhiteSpace(defenderMode) || string.Equals(defenderMode.Trim(), "Normal", StringComparison.OrdinalIgnoreCase)))
                return defenderRealtime.Value;
            try
            {
                // A null raw converts to 0, which yields a realtime state of 0 and so reads as not
                // enabled.
                uint value = Convert.ToUInt32(raw, CultureInfo.InvariantCulture);
                if (value > 0x00FFFFFFu) return null;
                uint realtimeState = (value >> 8) & 0xFFu;
                if (realtimeState == 0x10u) return true;
                return realtimeState == 0u ? false : (bool?)null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Case-insensitive substring match, so any display name that contains either phrase counts
        /// as Defender.
        /// </summary>
        private static bool IsDefender(string name)
        {
            return name.IndexOf("Windows Defender", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Microsoft Defender", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only exact, trimmed, case-insensitive matches of these four mode strings count. A blank
        /// mode is never passive.
        /// </summary>
        private static bool IsPassive(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode)) return false;
            var normalized = mode.Trim();
            return string.Equals(normalized, "Passive", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "Passive Mode", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "SxS Passive Mode", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "EDR Block Mode", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Extensions are always broad, and any * or ? wildcard makes a path or process broad. A
        /// process without a wildcard is not broad. A path is broad if it is a drive root, the
        /// profile or Downloads folder, or lies under Users with at most two segments or a last
        /// segment of Downloads. It is also broad if it is a top-level Windows, ProgramData,
        /// Program Files or Program Files (x86) folder on any drive. For example,
        /// C:\Users\A\Documents has three segments and is not broad, while D:\Windows is.
        /// </summary>
        private static bool IsBroad(DefenderExclusionInput entry, string userProfile, string downloads)
        {
            if (entry.Kind == DefenderExclusionKind.Extension) return true;
            // The expanded value is preferred, so %SystemDrive%\ is judged as the real drive root.
            // The raw value is used when expansion produced nothing.
            var value = string.IsNullOrWhiteSpace(entry.ResolvedValue) ? entry.Value : entry.ResolvedValue;
            if (value.IndexOf('*') >= 0 || value.IndexOf('?') >= 0) return true;
            if (entry.Kind != DefenderExclusionKind.Path) return false;
            var normalized = NormalizePath(value);
            // After normalisation, C:, C:\ and C:\\ all become C:\, which is three characters
            // long.
            if (normalized.Length == 3 && char.IsLetter(normalized[0]) && normalized[1] == ':' && normalized[2] == '\\') return true;
            if (PathsEqual(normalized, userProfile) || PathsEqual(normalized, downloads)) return true;
            var segments = DrivePathSegments(normalized);
            // UNC and relative paths produce no segments, so they are broad only through the
            // checks above.
            if (segments.Length == 0) return false;
            if (string.Equals(segments[0], "Users", StringComparison.OrdinalIgnoreCase))
                return segments.Length <= 2 || string.Equals(segments[segments.Length - 1], "Downloads", StringComparison.OrdinalIgnoreCase);
            return segments.Length == 1 && (
                string.Equals(segments[0], "Windows", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segments[0], "ProgramData", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segments[0], "Program Files", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segments[0], "Program Files (x86)", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Both sides must be non-blank. The comparison is textual after NormalizePath, with no
        /// environment expansion or full-path resolution.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
                   string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires a drive letter, a colon, a backslash and at least one more character. Empty
        /// parts are dropped, so C:\\Users\ splits to the single segment Users.
        /// </summary>
        private static string[] DrivePathSegments(string value)
        {
            var normalized = NormalizePath(value);
            if (normalized.Length < 4 || !char.IsLetter(normalized[0]) || normalized[1] != ':' || normalized[2] != '\\') return new string[0];
            return normalized.Substring(3).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Trims whitespace and then surrounding quotes, turns forward slashes into backslashes and
        /// strips trailing backslashes without going below three characters. A bare drive gains a
        /// backslash. For example, "c:/Users/" in quotes becomes c:\Users.
        /// </summary>
        private static string NormalizePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var normalized = value.Trim().Trim('"').Replace('/', '\\');
            while (normalized.Length > 3 && normalized.EndsWith("\\", StringComparison.Ordinal)) normalized = normalized.Substring(0, normalized.Length - 1);
            if (normalized.Length == 2 && char.IsLetter(normalized[0]) && normalized[1] == ':') normalized += "\\";
            return normalized;
        }

        /// <summary>
        /// Requires the kind counts and the source counts each to sum to the total, the broad count
        /// to stay within the total, and the total to stay within the cap.
        /// </summary>
        private static bool CountsValid(DefenderExclusionSnapshot snapshot)
        {
            return snapshot.TotalExclusions >= 0 && snapshot.TotalExclusions <= MaximumExclusions &&
                   snapshot.PathExclusions >= 0 && snapshot.ProcessExclusions >= 0 && snapshot.ExtensionExclusions >= 0 &&
                   snapshot.LocalExclusions >= 0 && snapshot.PolicyExclusions >= 0 && snapshot.BroadExclusions >= 0 &&
                   snapshot.BroadExclusions <= snapshot.TotalExclusions &&
                   snapshot.PathExclusions + snapshot.ProcessExclusions + snapshot.ExtensionExclusions == snapshot.TotalExclusions &&
                   snapshot.LocalExclusions + snapshot.PolicyExclusions == snapshot.TotalExclusions;
        }

        /// <summary>
        /// Converts a WMI property to trimmed text, mapping null and blank values to null.
        /// </summary>
        private static string Text(object value) { if (value == null) return null; var text = Convert.ToString(value, CultureInfo.InvariantCulture); return string.IsNullOrWhiteSpace(text) ? null : text.Trim(); }
        /// <summary>
        /// Gives a fixed message for a blank input. Otherwise it trims the text and cuts it to 256
        /// characters, and every Gap snapshot's limitation passes through it.
        /// </summary>
        internal static string Limit(string value) { if (string.IsNullOrWhiteSpace(value)) return "Defender exclusion evidence was unavailable."; var bounded = value.Trim(); return bounded.Length <= 256 ? bounded : bounded.Substring(0, 256); }
    }
}
