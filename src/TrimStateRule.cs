/*
 * Checks whether TRIM is turned off while SSD storage is present. Collect reads the FileSystem
 * registry key, counts physical disks by media type over WMI and counts fixed ReFS volumes. It
 * keeps only aggregate values in a TrimStateSnapshot. Any odd registry type, unexpected value, cap
 * overflow, empty disk inventory, cancellation or exception produces an unreadable Gap.
 * TrimStateRule then issues could_not_check, attention or healthy. FromValues builds a snapshot
 * directly from supplied states and counts and applies the same validation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>
    /// A readable snapshot never holds an Unknown setting state and always has between 1 and 32
    /// disks in total.
    /// </summary>
    internal sealed class TrimStateSnapshot {
        public bool Readable; public TrimSettingState NtfsState; public TrimSettingState RefsState;
        public int SsdDisks, HddDisks, UnknownDisks, RefsVolumes; public string Limitation;
        public static TrimStateSnapshot Gap(string limitation) { return new TrimStateSnapshot { Readable = false, Limitation = TrimStateCollector.Limit(limitation) }; }
    }
    internal static class TrimStateCollector {
        /// <summary>
        /// ReadMedia fails once more than 32 disks are seen, and ReadVolumes once more than 64
        /// fixed drives are seen.
        /// </summary>
        internal const int MaximumDisks = 32, MaximumVolumes = 64;
        private const string FileSystemPath = @"SYSTEM\CurrentControlSet\Control\FileSystem";
        internal static TrimStateSnapshot Collect(CancellationToken cancellationToken) {
            if (cancellationToken.IsCancellationRequested) return TrimStateSnapshot.Gap("TRIM collection was cancelled.");
            // The snapshot is filled in stages: registry states first, then disk media, then ReFS
            // volumes.
            try { var snapshot = new TrimStateSnapshot { Readable = true, Limitation = "Only aggregate TRIM settings, disk media classes and ReFS volume counts were retained; drive names, paths, IDs, models and sizes were not exported." };
                // The key is opened read-only; the second argument is false.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(FileSystemPath, false)) {
                    if (key == null) return TrimStateSnapshot.Gap("The Windows FileSystem settings root was unavailable.");
                    object legacy, ntfs, refs; bool hasLegacy, hasNtfs, hasRefs;
                    // The || chain stops at the first bad value, so a later setting is not read
                    // once an earlier one fails.
                    if (!ReadDword(key, "DisableDeleteNotify", out legacy, out hasLegacy) ||
                        !ReadDword(key, "NtfsDisableDeleteNotify", out ntfs, out hasNtfs) ||
                        !ReadDword(key, "RefsDisableDeleteNotify", out refs, out hasRefs)) return TrimStateSnapshot.Gap("A TRIM setting had an unexpected Registry type or value.");
                    // The effective NTFS value uses the narrower setting when present.
                    snapshot.NtfsState = Classify(hasNtfs ? ntfs : (hasLegacy ? legacy : null));
                    // ReFS has no legacy fallback; an absent value passes null, which Classify
                    // treats as Enabled.
                    snapshot.RefsState = Classify(hasRefs ? refs : null);
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Volumes are only read if the media count succeeded; either failure gives the
                // same Gap.
                if (!ReadMedia(snapshot, cancellationToken) || !ReadVolumes(snapshot, cancellationToken)) return TrimStateSnapshot.Gap("Disk media or file-system evidence was incomplete.");
                return CountsValid(snapshot) ? snapshot : TrimStateSnapshot.Gap("TRIM aggregate counts were inconsistent."); }
            catch (OperationCanceledException) { return TrimStateSnapshot.Gap("TRIM collection was cancelled."); }
            catch (Exception) { return TrimStateSnapshot.Gap("TRIM evidence could not be read."); }
        }
        /// <summary>
        /// Unlike Collect, this trusts the supplied states and counts; CountsValid still rejects
        /// Unknown states, a zero disk total and out-of-range counts.
        /// </summary>
        internal static TrimStateSnapshot FromValues(bool readable, TrimSettingState ntfs, TrimSettingState refs, int ssd, int hdd, int unknown, int refsVolumes) {
            var s = new TrimStateSnapshot { Readable = readable, NtfsState = ntfs, RefsState = refs, SsdDisks = ssd, HddDisks = hdd, UnknownDisks = unknown, RefsVolumes = refsVolumes, Limitation = "Only aggregate TRIM evidence was retained." };
            return readable && CountsValid(s) ? s : TrimStateSnapshot.Gap("TRIM evidence was incomplete or inconsistent."); }
        /// <summary>
        /// Example: 0 gives Enabled, 1 gives Disabled, and 2 or a non-numeric value gives Unknown.
        /// </summary>
        internal static TrimSettingState Classify(object value) {
            if (value == null) return TrimSettingState.Enabled; // Windows treats an absent setting as TRIM enabled.
            try { switch (Convert.ToInt32(value, CultureInfo.InvariantCulture)) { case 0: return TrimSettingState.Enabled; case 1: return TrimSettingState.Disabled; default: return TrimSettingState.Unknown; } }
            catch (Exception) { return TrimSettingState.Unknown; }
        }
        /// <summary>
        /// Returns true when the value is absent (present stays false) or is a DWORD holding 0 or
        /// 1; it returns false for any other type or number.
        /// </summary>
        private static bool ReadDword(Microsoft.Win32.RegistryKey key, string name, out object value, out bool present) {
            value = null; present = false; string actual = null;
            // Names are matched case-insensitively by scanning, and the stored spelling is kept
            // for the later type and value calls.
            foreach (string candidate in key.GetValueNames()) if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase)) { actual = candidate; break; }
            if (actual == null) return true; present = true; if (key.GetValueKind(actual) != Microsoft.Win32.RegistryValueKind.DWord) return false;
            value = key.GetValue(actual, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames); return Classify(value) != TrimSettingState.Unknown; }
        private static bool ReadMedia(TrimStateSnapshot snapshot, CancellationToken token) {
            int total = 0; var scope = new System.Management.ManagementScope(@"\\.\root\Microsoft\Windows\Storage"); scope.Connect();
            const string query = "SELECT MediaType FROM MSFT_PhysicalDisk";
            using (var searcher = new System.Management.ManagementObjectSearcher(scope, new System.Management.ObjectQuery(query)))
            using (var disks = searcher.Get())
                foreach (System.Management.ManagementBaseObject disk in disks) {
                    // The count is incremented before comparing, so the 33rd disk returns false.
                    using (disk) { token.ThrowIfCancellationRequested(); if (++total > MaximumDisks) return false;
                        // A missing or non-numeric MediaType becomes 0 and is counted as unknown.
                        int media; if (!int.TryParse(Convert.ToString(disk["MediaType"], CultureInfo.InvariantCulture), out media)) media = 0;
                        // MediaType 4 counts as SSD, 3 as HDD, and any other value as unknown.
                        if (media == 4) snapshot.SsdDisks++; else if (media == 3) snapshot.HddDisks++; else snapshot.UnknownDisks++;
                    }
                }
            // An empty disk list counts as a failed reading.
            return total > 0;
        }
        /// <summary>
        /// Only fixed drives count toward the cap; a fixed drive that is not ready counts toward
        /// the cap but never as ReFS. Zero fixed drives still returns true.
        /// </summary>
        private static bool ReadVolumes(TrimStateSnapshot snapshot, CancellationToken token) {
            int total = 0;
            foreach (DriveInfo drive in DriveInfo.GetDrives()) { token.ThrowIfCancellationRequested(); if (drive.DriveType != DriveType.Fixed) continue; if (++total > MaximumVolumes) return false;
                if (drive.IsReady && string.Equals(drive.DriveFormat, "ReFS", StringComparison.OrdinalIgnoreCase)) snapshot.RefsVolumes++; }
            return true;
        }
        /// <summary>
        /// Example: NTFS Enabled, ReFS Enabled, 1 SSD, 0 HDD, 0 unknown and 0 ReFS volumes passes,
        /// because the disk total is 1.
        /// </summary>
        private static bool CountsValid(TrimStateSnapshot s) {
            int total = s.SsdDisks + s.HddDisks + s.UnknownDisks;
            return s.NtfsState != TrimSettingState.Unknown && s.RefsState != TrimSettingState.Unknown && s.SsdDisks >= 0 && s.HddDisks >= 0 && s.UnknownDisks >= 0 && total > 0 && total <= MaximumDisks && s.RefsVolumes >= 0 && s.RefsVolumes <= MaximumVolumes; }
        internal static string Limit(string value) { if (string.IsNullOrWhiteSpace(value)) return "TRIM evidence was unavailable."; string t = value.Trim(); return t.Length <= 256 ? t : t.Substring(0, 256); }
    }
    internal static class TrimStateRule {
        /// <summary>
        /// Unreadable snapshots are checked first; then a no-SSD inventory with unknown disks; then
        /// the NTFS or ReFS off conditions; otherwise the result is healthy.
        /// </summary>
        internal static EssentialCheckResult Evaluate(DateTime observedAtUtc, TrimStateSnapshot snapshot) {
            string timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            if (snapshot == null || !snapshot.Readable) return Result(timestamp, "could_not_check", "information", "unknown", "O estado do TRIM não pôde ser verificado", "A configuração ou o inventário de armazenamento ficou incompleto.", snapshot == null ? "No evidence." : snapshot.Limitation, "Nenhuma alteração é recomendada a partir de evidência incompleta.", new List<EssentialEvidence>{ Item("Completude da leitura", "Unknown", "Read-only local aggregate") });
            // If at least one SSD is known, unknown disks do not block evaluation; an inventory
            // with only HDDs continues to the healthy result.
            if (snapshot.SsdDisks == 0 && snapshot.UnknownDisks > 0) return Result(timestamp, "could_not_check", "information", "unknown", "Não foi possível confirmar se existe um SSD", "Um ou mais discos não reportaram o tipo de media.", snapshot.Limitation, "Confirma o tipo de armazenamento antes de alterar o TRIM.", new List<EssentialEvidence>{ Item("Completude da leitura", "Unknown", "Read-only storage media aggregate") });
            bool ntfsOff = snapshot.SsdDisks > 0 && snapshot.NtfsState == TrimSettingState.Disabled;
            // ReFS being off matters only when at least one fixed ReFS volume was found. Example:
            // 1 SSD, both settings Disabled and 0 ReFS volumes flags only NTFS.
            bool refsOff = snapshot.SsdDisks > 0 && snapshot.RefsVolumes > 0 && snapshot.RefsState == TrimSettingState.Disabled;
            var evidence = Evidence(snapshot);
            if (ntfsOff || refsOff) return Result(timestamp, "attention", "medium", "high", "O TRIM está desligado com armazenamento SSD presente", ntfsOff && refsOff ? "As definições NTFS e ReFS estão desligadas." : (ntfsOff ? "A definição NTFS está desligada." : "A definição ReFS está desligada e existe um volume ReFS."), snapshot.Limitation + " A associação exacta entre volume e disco físico não foi inferida.", "Revê a definição com um administrador; o Lordalix não executou fsutil nem alterou o Registry.", evidence);
            // With no SSD counted, the result is still healthy, but its title and summary explain
            // that no SSD was confirmed.
            return Result(timestamp, "healthy", "healthy", "confirmed", snapshot.SsdDisks > 0 ? "O TRIM está activo para os sistemas de ficheiros relevantes" : "Não existe um SSD confirmado neste inventário", snapshot.SsdDisks > 0 ? "Não foi encontrada uma definição TRIM desligada aplicável." : "O estado TRIM não é tratado como problema num inventário apenas com discos mecânicos.", snapshot.Limitation, "Nenhuma alteração é recomendada.", evidence);
        }
        /// <summary>
        /// Setting states are exported by enum name; counts are exported as invariant-culture
        /// numbers.
        /// </summary>
        private static List<EssentialEvidence> Evidence(TrimStateSnapshot s) { return new List<EssentialEvidence>{ Item("TRIM NTFS", s.NtfsState.ToString(), "Allow-listed FileSystem setting"), Item("TRIM ReFS", s.RefsState.ToString(), "Allow-listed FileSystem setting"), Item("Discos SSD", s.SsdDisks.ToString(CultureInfo.InvariantCulture), "MSFT_PhysicalDisk aggregate"), Item("Discos HDD", s.HddDisks.ToString(CultureInfo.InvariantCulture), "MSFT_PhysicalDisk aggregate"), Item("Media desconhecido", s.UnknownDisks.ToString(CultureInfo.InvariantCulture), "MSFT_PhysicalDisk aggregate"), Item("Volumes ReFS", s.RefsVolumes.ToString(CultureInfo.InvariantCulture), "Fixed-volume format aggregate") }; }
        private static EssentialEvidence Item(string label, string value, string source) { return new EssentialEvidence { label = label, value = value, source = source }; }
        /// <summary>
        /// Every result from this rule carries id trim_state and area storage.
        /// </summary>
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, List<EssentialEvidence> evidence) { return new EssentialCheckResult { id = "trim_state", area = "storage", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = timestamp, evidence = evidence }; }
    }
}
