/*
 * Gathers read-only WMI evidence about wired network links, physical-disk health and paging-file
 * configuration, and reduces each to a few aggregate counts. Each area follows the same path: a
 * collector's Collect queries WMI and builds a snapshot, then the matching rule's Evaluate turns
 * that snapshot into an EssentialCheckResult with an outcome, severity, confidence, Portuguese
 * text and an evidence list. Cancellation, exceptions and malformed or oversized inventories are
 * returned as an unreadable snapshot carrying a limitation message, never thrown to the caller.
 * FromValues builds snapshots from raw counts and applies validation checks of its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading;

namespace Lordalix.PcDiagnostics.Engine {
    /// <summary>
    /// Reads MSFT_NetAdapter rows and counts only connected physical Ethernet adapters, and how
    /// many of those negotiated a slow link.
    /// </summary>
    internal static class NetworkLinkCollector {
        /// <summary>
        /// Applies to every adapter row, physical or not, in FromObservations, and to the physical
        /// count in FromValues.
        /// </summary>
        internal const int MaximumAdapters = 32;
        /// <summary>
        /// Each column named here is read by name in ReadAdapters; a column dropped from the query
        /// would reach FromObservations missing or ill-typed and make the snapshot unknown.
        /// </summary>
        internal const string Query = "SELECT MediaConnectState,InterfaceType,ReceiveLinkSpeed,TransmitLinkSpeed,ConnectorPresent,HardwareInterface,Virtual FROM MSFT_NetAdapter";
        /// <summary>
        /// Attached as the Limitation of every readable snapshot built by FromValues.
        /// </summary>
        private const string EvidenceScope = "Only aggregate connected physical Ethernet receive/transmit link speeds were evaluated; adapter identifiers and network addresses were not exported. This does not measure Internet speed.";
        /// <summary>
        /// ReadAdapters is a lazy iterator, so adapters are actually read while FromObservations
        /// enumerates inside these using blocks, and rows stays alive until counting ends. A
        /// cancellation thrown by ReadAdapters during that enumeration reaches the
        /// OperationCanceledException catch here. Any other failure is reported as unreadable
        /// evidence.
        /// </summary>
        internal static NetworkLinkSnapshot Collect(CancellationToken token) {
            if (token.IsCancellationRequested) return NetworkLinkSnapshot.Unknown("Network-link collection was cancelled.");
            try {
                // Sets a three-second WMI timeout. With ReturnImmediately false, the query is not
                // handed back before its results are available.
                var options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(3), ReturnImmediately = false };
                using (var searcher = new ManagementObjectSearcher(new ManagementScope("root\\StandardCimv2"), new ObjectQuery(Query), options))
                using (var rows = searcher.Get()) return FromObservations(ReadAdapters(rows, token), token);
            }
            catch (OperationCanceledException) { return NetworkLinkSnapshot.Unknown("Network-link collection was cancelled."); }
            catch (Exception) { return NetworkLinkSnapshot.Unknown("Physical wired-link evidence could not be read."); }
        }
        /// <summary>
        /// Copies each row's properties into a plain observation before yielding it. Because the
        /// yield sits inside using, each adapter is disposed when the consumer asks for the next
        /// one or stops enumerating early.
        /// </summary>
        private static IEnumerable<NetworkLinkObservation> ReadAdapters(ManagementObjectCollection rows, CancellationToken token) {
            foreach (ManagementObject adapter in rows) {
                using (adapter) {
                    // Checked before each adapter is read, so a cancelled token ends reading by
                    // throwing to Collect's catch.
                    token.ThrowIfCancellationRequested();
                    yield return new NetworkLinkObservation { HardwareInterface = adapter["HardwareInterface"], Virtual = adapter["Virtual"], ConnectorPresent = adapter["ConnectorPresent"], InterfaceType = adapter["InterfaceType"], MediaConnectState = adapter["MediaConnectState"], ReceiveLinkSpeed = adapter["ReceiveLinkSpeed"], TransmitLinkSpeed = adapter["TransmitLinkSpeed"] };
                }
            }
        }
        /// <summary>
        /// Accepts any observation sequence, so counting can run on observations not read from WMI.
        /// Adapters are narrowed in steps: hardware interface, not virtual, interface type 6,
        /// connector present. Only adapters passing every step are validated further, but a missing
        /// or ill-typed field at any step makes the whole snapshot unknown rather than skipping
        /// that adapter.
        /// </summary>
        internal static NetworkLinkSnapshot FromObservations(IEnumerable<NetworkLinkObservation> entries, CancellationToken token) {
            if (entries is null) return NetworkLinkSnapshot.Unknown("Network-link evidence was incomplete.");
            // total counts every entry, physical counts Ethernet adapters with a connector,
            // connected counts those in state 1, and slow counts connected ones at or below the
            // threshold.
            int total = 0, physical = 0, connected = 0, slow = 0;
            foreach (var entry in entries) {
                if (token.IsCancellationRequested) return NetworkLinkSnapshot.Unknown("Network-link collection was cancelled.");
                // The pre-increment makes the 33rd entry fail, whatever kind of adapter it is.
                if (++total > MaximumAdapters) return NetworkLinkSnapshot.Unknown("Network adapter inventory exceeded the bounded limit.");
                // A non-hardware adapter is skipped after this check without reading its other
                // fields.
                if (entry is null || !(entry.HardwareInterface is bool)) return NetworkLinkSnapshot.Unknown("Physical adapter classification was incomplete.");
                if ((bool)entry.HardwareInterface) {
                    if (!(entry.Virtual is bool)) return NetworkLinkSnapshot.Unknown("Physical adapter classification was incomplete.");
                    if (!(bool)entry.Virtual) {
                        ulong? interfaceType = UnsignedInteger(entry.InterfaceType);
                        // Zero and values beyond 32 bits are rejected as unclassifiable, not
                        // treated as non-Ethernet.
                        if (!interfaceType.HasValue || interfaceType.Value == 0 || interfaceType.Value > uint.MaxValue) return NetworkLinkSnapshot.Unknown("Physical adapter classification was incomplete.");
                        if (interfaceType.Value == 6) { // Ethernet
                            if (!(entry.ConnectorPresent is bool)) return NetworkLinkSnapshot.Unknown("Physical adapter classification was incomplete.");
                            if ((bool)entry.ConnectorPresent) {
                                physical++;
                                var state = UnsignedInteger(entry.MediaConnectState);
                                // Only states 1 and 2 are accepted; for example, 0 or 7 makes the
                                // snapshot unknown.
                                if (!state.HasValue || (state.Value != 1 && state.Value != 2)) return NetworkLinkSnapshot.Unknown("Physical wired-link connection state was incomplete.");
                                if (state.Value != 2) { // connected
                                    var receive = UnsignedInteger(entry.ReceiveLinkSpeed);
                                    var transmit = UnsignedInteger(entry.TransmitLinkSpeed);
                                    // Speeds are checked only for connected adapters, so a
                                    // disconnected adapter's speed fields are never read.
                                    if (!ValidSpeed(receive) || !ValidSpeed(transmit)) return NetworkLinkSnapshot.Unknown("Connected wired-link speed evidence was incomplete.");
                                    connected++;
                                    // The slower direction decides. For example, receive
                                    // 1,000,000,000 and transmit 100,000,000 gives a minimum of
                                    // 100,000,000, so the link counts as slow, matching the rule's
                                    // "100 Mbps ou menos" text.
                                    if (Math.Min(receive.Value, transmit.Value) <= 100_000_000) slow++;
                                }
                            }
                        }
                    }
                }
            }
            // Passes through the same bounds as external callers. Here connected never exceeds
            // physical, slow never exceeds connected, and physical never exceeds total, which is
            // at most 32.
            return FromValues(true, physical, connected, slow);
        }
        /// <summary>
        /// Rejects a missing value, zero, and ulong.MaxValue.
        /// </summary>
        private static bool ValidSpeed(ulong? speed) => speed.HasValue && speed.Value > 0 && speed.Value != ulong.MaxValue;
        /// <summary>
        /// Widens any boxed integral value to ulong. Unsigned types pass as they are, while signed
        /// types pass only when non-negative. For example, short 6 gives 6, int -1 gives null, and
        /// a string, floating value or null gives null.
        /// </summary>
        private static ulong? UnsignedInteger(object value) {
            if (value is byte vByte) return vByte;
            if (value is ushort vUShort) return vUShort;
            if (value is uint vUInt) return vUInt;
            if (value is ulong vULong) return vULong;
            if (value is sbyte vSByte && vSByte >= 0) return (ulong)vSByte;
            if (value is short vShort && vShort >= 0) return (ulong)vShort;
            if (value is int vInt && vInt >= 0) return (ulong)vInt;
            if (value is long vLong && vLong >= 0) return (ulong)vLong;
            return null;
        }
        /// <summary>
        /// Physical may be zero and still produce a readable snapshot. NetworkLinkRule then reports
        /// could_not_check because Connected is zero.
        /// </summary>
        internal static NetworkLinkSnapshot FromValues(bool readable, int physical, int connected, int slow) {
            if (!readable || physical < 0 || physical > MaximumAdapters || connected < 0 || slow < 0 || connected > physical || slow > connected)
                return NetworkLinkSnapshot.Unknown("Network-link evidence was incomplete.");
            return new NetworkLinkSnapshot { Readable = true, PhysicalWired = physical, Connected = connected, Slow = slow, Limitation = EvidenceScope };
        }
    }
    internal static class NetworkLinkRule {
        /// <summary>
        /// Checks run in order: unreadable, then no connected link, then any slow link, then
        /// healthy. One slow link among several fast ones is therefore enough for attention. The
        /// timestamp is converted to UTC and formatted with the round-trip "o" pattern.
        /// </summary>
        internal static EssentialCheckResult Evaluate(DateTime at, NetworkLinkSnapshot snapshot) {
            string time = at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            var evidence = new List<EssentialEvidence>();
            // A null snapshot is reported with "No evidence." as its limitation; otherwise the
            // snapshot's own message explains the gap.
            if (snapshot is null || !snapshot.Readable) {
                evidence.Add(new EssentialEvidence { label = "Disponibilidade da evidência", value = "Unknown", source = "Read-only MSFT_NetAdapter aggregate" });
                return Result(time, "could_not_check", "information", "unknown", "O link de rede não pôde ser verificado", "A evidência do adaptador físico ficou desconhecida ou incompleta.", snapshot is null ? "No evidence." : snapshot.Limitation, "Nenhuma alteração foi feita.", evidence);
            }
            evidence.Add(new EssentialEvidence { label = "Adaptadores físicos com fio", value = snapshot.PhysicalWired.ToString(CultureInfo.InvariantCulture), source = "Read-only MSFT_NetAdapter aggregate" });
            evidence.Add(new EssentialEvidence { label = "Adaptadores ligados", value = snapshot.Connected.ToString(CultureInfo.InvariantCulture), source = "Read-only aggregate" });
            evidence.Add(new EssentialEvidence { label = "Links a 100 Mbps ou menos", value = snapshot.Slow.ToString(CultureInfo.InvariantCulture), source = "Read-only aggregate" });
            // A readable snapshot with no connected link is still could_not_check, because no
            // speed was observed.
            if (snapshot.Connected == 0) return Result(time, "could_not_check", "information", "unknown", "Não existe um link com fio ligado para avaliar", "Nenhum adaptador físico com fio estava ligado no momento da leitura; a velocidade não pôde ser observada.", snapshot.Limitation, "Nenhuma alteração é recomendada a partir desta leitura.", evidence);
            if (snapshot.Slow > 0) return Result(time, "attention", "low", "confirmed", "Foi observado um link local lento", "Um adaptador físico ligado negociou a 100 Mbps ou menos; isto não mede a Internet.", snapshot.Limitation, "Revê cabos e equipamento apenas se esta velocidade não for intencional.", evidence);
            return Result(time, "healthy", "healthy", "confirmed", "Os links físicos observados estão dentro do limiar", "Não foi observado um link ligado a 100 Mbps ou menos.", snapshot.Limitation, "Nenhuma alteração é recomendada.", evidence);
        }
        /// <summary>
        /// Fixes the id and area shared by every network-link result.
        /// </summary>
        private static EssentialCheckResult Result(string time, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, List<EssentialEvidence> evidence) {
            return new EssentialCheckResult { id = "network_link", area = "network", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = time, evidence = evidence };
        }
    }
    /// <summary>
    /// Holds per-state disk counts. A Gap snapshot leaves every count at zero with Readable false.
    /// </summary>
    internal sealed class DriveHealthSnapshot {
        public bool Readable;
        public int Healthy;
        public int Warning;
        public int Unhealthy;
        public int Unknown;
        public string Limitation;
        public static DriveHealthSnapshot Gap(string limitation) { return new DriveHealthSnapshot { Readable = false, Limitation = limitation }; }
    }
    /// <summary>
    /// Reads HealthStatus for each MSFT_PhysicalDisk row and tallies it into four counts.
    /// </summary>
    internal static class DriveHealthCollector {
        /// <summary>
        /// Bounds the number of disk rows read before collection gives up.
        /// </summary>
        private const int Cap = 32;
        /// <summary>
        /// Uses the storage WMI namespace with default enumeration options, so no timeout is set
        /// here, unlike the network query.
        /// </summary>
        internal static DriveHealthSnapshot Collect(System.Threading.CancellationToken token) {
            if (token.IsCancellationRequested) return DriveHealthSnapshot.Gap("Drive health collection was cancelled.");
            try {
                using (var searcher = new System.Management.ManagementObjectSearcher("root\\Microsoft\\Windows\\Storage", "SELECT HealthStatus FROM MSFT_PhysicalDisk"))
                using (var rows = searcher.Get()) {
                    int total = 0, healthy = 0, warning = 0, bad = 0, unknown = 0;
                    foreach (System.Management.ManagementObject row in rows) {
                        // The 33rd row is disposed by hand before returning, because rows in this
                        // loop are not wrapped in using.
                        if (++total > Cap) { row.Dispose(); return DriveHealthSnapshot.Gap("Physical-disk inventory exceeded the bounded limit."); }
                        token.ThrowIfCancellationRequested();
                        object health = row["HealthStatus"];
                        // A value that Convert.ToUInt16 cannot convert throws, and the outer catch
                        // turns the whole read into a Gap. A null value becomes a null status and
                        // is counted as unknown.
                        ushort? status = health == null ? (ushort?)null : System.Convert.ToUInt16(health, System.Globalization.CultureInfo.InvariantCulture);
                        // HealthStatus 0, 1 and 2 are counted as healthy, warning and unhealthy.
                        // A missing or other value is tallied as unknown rather than failing the read.
                        if (status == 0) healthy++; else if (status == 1) warning++; else if (status == 2) bad++; else unknown++;
                        row.Dispose();
                    }
                    // An empty result is a gap, not a healthy reading with zero disks.
                    if (total == 0) return DriveHealthSnapshot.Gap("No physical-disk health evidence was returned.");
                    return new DriveHealthSnapshot { Readable = true, Healthy = healthy, Warning = warning, Unhealthy = bad, Unknown = unknown, Limitation = "Only aggregate HealthStatus counts were retained; disk identity, model, size and reliability counters were not exported." };
                }
            } catch (System.OperationCanceledException) { return DriveHealthSnapshot.Gap("Drive health collection was cancelled."); }
              catch (System.Exception) { return DriveHealthSnapshot.Gap("Physical-disk health evidence could not be read."); }
        }
        /// <summary>
        /// Rejects negative counts and a total of zero, so a readable snapshot always describes at
        /// least one disk.
        /// </summary>
        internal static DriveHealthSnapshot FromValues(bool readable, int healthy, int warning, int unhealthy, int unknown) {
            if (!readable || healthy < 0 || warning < 0 || unhealthy < 0 || unknown < 0 || healthy + warning + unhealthy + unknown == 0)
                return DriveHealthSnapshot.Gap("Drive health evidence was incomplete.");
            return new DriveHealthSnapshot { Readable = true, Healthy = healthy, Warning = warning, Unhealthy = unhealthy, Unknown = unknown, Limitation = "Only aggregate HealthStatus counts were retained; disk identity, model, size and reliability counters were not exported." };
        }
    }
    internal static class DriveHealthRule {
        /// <summary>
        /// Severity is chosen by priority: unhealthy, then warning, then unknown, then healthy. For
        /// example, 2 healthy, 1 warning and 1 unknown gives attention with medium severity. All
        /// four counts appear as evidence, whichever branch is taken.
        /// </summary>
        internal static EssentialCheckResult Evaluate(System.DateTime at, DriveHealthSnapshot s) {
            string t = at.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            var e = new System.Collections.Generic.List<EssentialEvidence>();
            if (s == null || !s.Readable) {
                e.Add(new EssentialEvidence { label = "Disponibilidade da evidência", value = "Unknown", source = "Read-only MSFT_PhysicalDisk aggregate" });
                return Result(t, "could_not_check", "information", "unknown", "A saúde dos discos não pôde ser verificada", "A evidência do Storage provider ficou desconhecida ou incompleta.", s == null ? "No evidence." : s.Limitation, "Nenhuma alteração foi feita.", e);
            }
            e.Add(new EssentialEvidence { label = "Discos saudáveis", value = s.Healthy.ToString(System.Globalization.CultureInfo.InvariantCulture), source = "Read-only MSFT_PhysicalDisk aggregate" });
            e.Add(new EssentialEvidence { label = "Discos em aviso", value = s.Warning.ToString(System.Globalization.CultureInfo.InvariantCulture), source = "Read-only aggregate" });
            e.Add(new EssentialEvidence { label = "Discos não saudáveis", value = s.Unhealthy.ToString(System.Globalization.CultureInfo.InvariantCulture), source = "Read-only aggregate" });
            e.Add(new EssentialEvidence { label = "Estado desconhecido", value = s.Unknown.ToString(System.Globalization.CultureInfo.InvariantCulture), source = "Read-only aggregate" });
            if (s.Unhealthy > 0) return Result(t, "attention", "high", "confirmed", "Foi reportado um disco não saudável", "O Storage provider reportou pelo menos um estado Unhealthy; isto não é uma previsão física de falha.", s.Limitation, "Faz uma cópia de segurança e confirma o estado no Windows ou com o fabricante.", e);
            if (s.Warning > 0) return Result(t, "attention", "medium", "confirmed", "Foi reportado um aviso de saúde do disco", "O Storage provider reportou pelo menos um estado Warning.", s.Limitation, "Confirma o estado no Windows; nenhuma reparação foi executada.", e);
            if (s.Unknown > 0) return Result(t, "could_not_check", "information", "unknown", "A saúde de parte dos discos é desconhecida", "Nem todos os estados devolvidos eram reconhecíveis.", s.Limitation, "Nenhuma alteração foi feita.", e);
            return Result(t, "healthy", "healthy", "confirmed", "Os discos reportam estado saudável", "Todos os estados reconhecidos foram Healthy.", s.Limitation, "Nenhuma alteração é recomendada.", e);
        }
        /// <summary>
        /// Fixes the id and area shared by every drive-health result.
        /// </summary>
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, System.Collections.Generic.List<EssentialEvidence> evidence) {
            return new EssentialCheckResult { id = "drive_health", area = "storage", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = timestamp, evidence = evidence };
        }
    }
    /// <summary>
    /// MaximumMb is the sum of MaximumSize over every setting row, and VisibleMemoryMb is already
    /// divided down to MB. HasZeroZeroEntry is set only by FromValues, so snapshots from Collect
    /// keep the default false.
    /// </summary>
    internal sealed class PageFileSnapshot {
        public bool Readable;
        public bool AutomaticManaged;
        public int Settings;
        public int Usage;
        public ulong MaximumMb;
        public ulong VisibleMemoryMb;
        public bool HasZeroZeroEntry;
        public string Limitation;
        public static PageFileSnapshot Gap(string limitation) { return new PageFileSnapshot { Readable = false, Limitation = limitation }; }
    }
    internal static class PageFileCollector {
        private const int Cap = 32;
        /// <summary>
        /// Runs four queries in a fixed order: the management mode, the configured settings, the
        /// usage rows, and visible memory. Reaching the end needs a boolean mode and a non-zero
        /// memory size; a failed check at any step returns a Gap at once. Conversion failures and
        /// other exceptions are reported as unreadable evidence.
        /// </summary>
        internal static PageFileSnapshot Collect(System.Threading.CancellationToken token) {
            if (token.IsCancellationRequested) return PageFileSnapshot.Gap("Paging-file collection was cancelled.");
            try {
                bool? automatic = null; ulong maximum = 0, visibleMb = 0; int settings = 0, usage = 0;
                using (var system = new System.Management.ManagementObjectSearcher("root\\cimv2", "SELECT AutomaticManagedPagefile FROM Win32_ComputerSystem"))
                using (var rows = system.Get()) foreach (System.Management.ManagementObject row in rows) using (row) {
                    // Only the first Win32_ComputerSystem row is used. Later rows are still
                    // enumerated and disposed but skipped.
                    if (automatic.HasValue) continue;
                    token.ThrowIfCancellationRequested();
                    object value = row["AutomaticManagedPagefile"];
                    // A null or non-boolean mode is a gap and is never read as false.
                    if (!(value is bool)) return PageFileSnapshot.Gap("Paging-file management mode had an invalid type.");
                    automatic = (bool)value;
                }
                using (var q = new System.Management.ManagementObjectSearcher("root\\cimv2", "SELECT InitialSize,MaximumSize FROM Win32_PageFileSetting"))
                using (var rows = q.Get()) foreach (System.Management.ManagementObject row in rows) using (row) {
                    // Each setting row counts toward settings before the cap check, so the 33rd
                    // row fails.
                    if (++settings > Cap) return PageFileSnapshot.Gap("Paging-file settings exceeded the bounded limit.");
                    token.ThrowIfCancellationRequested();
                    object value = row["MaximumSize"]; if (value == null) return PageFileSnapshot.Gap("Paging-file settings were incomplete.");
                    // Convert.ToUInt64 throws on a negative or unconvertible size, and the outer
                    // catch turns that into a Gap.
                    maximum += System.Convert.ToUInt64(value, System.Globalization.CultureInfo.InvariantCulture);
                }
                using (var q = new System.Management.ManagementObjectSearcher("root\\cimv2", "SELECT AllocatedBaseSize,CurrentUsage FROM Win32_PageFileUsage"))
                using (var rows = q.Get()) foreach (System.Management.ManagementObject row in rows) using (row) {
                    // Usage rows are only counted; their selected columns are never read.
                    if (++usage > Cap) return PageFileSnapshot.Gap("Paging-file usage exceeded the bounded limit.");
                    token.ThrowIfCancellationRequested();
                }
                using (var q = new System.Management.ManagementObjectSearcher("root\\cimv2", "SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem"))
                using (var rows = q.Get()) foreach (System.Management.ManagementObject row in rows) using (row) {
                    token.ThrowIfCancellationRequested(); object value = row["TotalVisibleMemorySize"];
                    if (value == null) return PageFileSnapshot.Gap("Visible memory evidence was incomplete.");
                    // Converts kilobytes to megabytes with integer division. For example,
                    // 16,777,216 becomes 16,384. Only the first row is used because of the break.
                    visibleMb = System.Convert.ToUInt64(value, System.Globalization.CultureInfo.InvariantCulture) / 1024; break;
                }
                // visibleMb stays zero when no operating-system row was returned or when the
                // reported size is below 1024.
                if (!automatic.HasValue || visibleMb == 0) return PageFileSnapshot.Gap("Paging-file evidence was incomplete.");
                return new PageFileSnapshot { Readable = true, AutomaticManaged = automatic.Value, Settings = settings, Usage = usage, MaximumMb = maximum, VisibleMemoryMb = visibleMb, Limitation = "Only aggregate paging state was retained; names, paths and per-file usage were not exported." };
            } catch (System.OperationCanceledException) { return PageFileSnapshot.Gap("Paging-file collection was cancelled."); }
              catch (System.Exception) { return PageFileSnapshot.Gap("Paging-file evidence could not be read."); }
        }
        /// <summary>
        /// Derives HasZeroZeroEntry when at least one setting exists but the summed maximum is
        /// zero. For example, settings 1 with maximumMb 0 sets it true.
        /// </summary>
        internal static PageFileSnapshot FromValues(bool readable, bool automatic, int settings, int usage, ulong maximumMb, ulong visibleMemoryMb) {
            if (!readable || settings < 0 || usage < 0 || visibleMemoryMb == 0) return PageFileSnapshot.Gap("Paging-file evidence was incomplete.");
            return new PageFileSnapshot { Readable = true, AutomaticManaged = automatic, Settings = settings, Usage = usage, MaximumMb = maximumMb, VisibleMemoryMb = visibleMemoryMb, HasZeroZeroEntry = settings > 0 && maximumMb == 0, Limitation = "Only aggregate paging state was retained; names, paths and per-file usage were not exported." };
        }
    }
    internal static class PageFileRule {
        /// <summary>
        /// Two manual-mode cases raise attention; everything else is healthy. The first is no
        /// settings and no usage, which is high severity. The second is a positive summed maximum
        /// below one eighth of visible memory, using integer division, which is medium. For
        /// example, visible 16,384 MB gives a threshold of 2,048, so a maximum of 1,024 is flagged
        /// and 2,048 is not.
        /// </summary>
        internal static EssentialCheckResult Evaluate(System.DateTime at, PageFileSnapshot s) {
            string t = at.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            var e = new System.Collections.Generic.List<EssentialEvidence>();
            if (s == null || !s.Readable) {
                e.Add(new EssentialEvidence { label = "Disponibilidade da evidência", value = "Unknown", source = "Read-only paging WMI aggregate" });
                return Result(t, "could_not_check", "information", "unknown", "A memória virtual não pôde ser verificada", "A evidência do pagefile ficou desconhecida ou incompleta.", s == null ? "No evidence." : s.Limitation, "Nenhuma alteração foi feita.", e);
            }
            e.Add(new EssentialEvidence { label = "Gestão automática", value = s.AutomaticManaged ? "On" : "Off", source = "Win32_ComputerSystem aggregate" });
            e.Add(new EssentialEvidence { label = "Entradas configuradas", value = s.Settings.ToString(System.Globalization.CultureInfo.InvariantCulture), source = "Win32_PageFileSetting aggregate" });
            e.Add(new EssentialEvidence { label = "Ficheiros observados em uso", value = s.Usage.ToString(System.Globalization.CultureInfo.InvariantCulture), source = "Win32_PageFileUsage aggregate" });
            e.Add(new EssentialEvidence { label = "Máximo configurado", value = s.MaximumMb.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB", source = "Win32_PageFileSetting aggregate" });
            e.Add(new EssentialEvidence { label = "Memória visível", value = s.VisibleMemoryMb.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB", source = "Win32_OperatingSystem aggregate" });
            // A zero-zero entry excludes both attention cases, so it falls through to healthy.
            if (!s.AutomaticManaged && !s.HasZeroZeroEntry && s.Settings == 0 && s.Usage == 0)
                return Result(t, "attention", "high", "confirmed", "A memória virtual está desligada", "Não há pagefile configurado nem observado em uso com a gestão automática desligada.", s.Limitation, "Volta a activar a gestão automática do pagefile nas definições do Windows.", e);
            if (!s.AutomaticManaged && !s.HasZeroZeroEntry && s.Settings > 0 && s.MaximumMb > 0 && s.MaximumMb < s.VisibleMemoryMb / 8)
                return Result(t, "attention", "medium", "confirmed", "O limite manual de memória virtual é muito baixo", "O máximo configurado é inferior a um oitavo da memória visível.", s.Limitation, "Revê a configuração e considera devolver a gestão ao Windows.", e);
            return Result(t, "healthy", "healthy", "confirmed", "A configuração de memória virtual está dentro do esperado", "Não foi observado um limite manual extremo nem uma configuração desligada sem pagefile.", s.Limitation, "Nenhuma alteração é recomendada.", e);
        }
        /// <summary>
        /// Fixes the id and area shared by every page-file result.
        /// </summary>
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, System.Collections.Generic.List<EssentialEvidence> evidence) {
            return new EssentialCheckResult { id = "page_file", area = "memory", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = timestamp, evidence = evidence };
        }
    }
    /// <summary>
    /// Carries a readable flag, the current UTC time, an optional newest reference time, a
    /// Reference string and a limitation message. Gap marks it unreadable and leaves the other
    /// fields at their defaults.
    /// </summary>
    internal sealed class SystemClockSnapshot {
        public bool Readable;
        public DateTime CurrentUtc;
        public DateTime? NewestReferenceUtc;
        public string Reference;
        public string Limitation;
        public static SystemClockSnapshot Gap(string limitation) { return new SystemClockSnapshot { Readable = false, Limitation = limitation }; }
    }
}
