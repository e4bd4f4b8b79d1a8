/*
 * Reads antivirus registrations from Windows Security Center over WMI and reduces them to
 * anonymous counts of products whose real-time protection is enabled, disabled or unknown.
 * AntivirusOverlapRule then turns those counts into a security check result. Collect first queries
 * the Defender status class, then the SecurityCenter2 product list, and hands both to
 * FromProducts, which drops duplicate names, enforces a cap and resolves each product's state. For
 * Defender entries, the live Defender status wins over the Security Center bit field. A failure,
 * cancellation, cap overflow or count mismatch yields an unreadable Gap snapshot, which the rule
 * reports as could_not_check rather than healthy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>
    /// Raw per-product input to FromProducts; ProductState stays untyped because Parse converts it,
    /// and a value that cannot be converted resolves to Unknown.
    /// </summary>
    internal sealed class AntivirusProductInput { public string Name; public object ProductState; }
    /// <summary>
    /// Aggregate-only result: when Readable is true, Active + Disabled + Unknown must equal
    /// RegisteredProducts, and RegisteredProducts must not exceed MaximumProducts.
    /// </summary>
    internal sealed class AntivirusOverlapSnapshot {
        public bool Readable;
        public int RegisteredProducts, ActiveProducts, DisabledProducts, UnknownProducts;
        public string Limitation;
        /// <summary>
        /// Builds an unreadable snapshot with all counts at zero; the limitation text passes
        /// through Limit, so blank input gets a default sentence and long input is cut to 256
        /// characters.
        /// </summary>
        public static AntivirusOverlapSnapshot Gap(string limitation) {
            return new AntivirusOverlapSnapshot { Readable = false, Limitation = AntivirusOverlapCollector.Limit(limitation) }; }
    }
    internal static class AntivirusOverlapCollector {
        /// <summary>
        /// The cap is applied twice: Collect applies it to raw WMI rows, duplicates included, and
        /// FromProducts applies it to distinct registered products.
        /// </summary>
        internal const int MaximumProducts = 16;
        /// <summary>
        /// Each exception path ends in a Gap snapshot rather than escaping, so callers always
        /// receive a snapshot.
        /// </summary>
        internal static AntivirusOverlapSnapshot Collect(CancellationToken token) {
            if (token.IsCancellationRequested) return AntivirusOverlapSnapshot.Gap("Antivirus overlap collection was cancelled.");
            try {
                bool? defenderRealtime = null; string defenderMode = null;
                // Runs before the Security Center query; a cancellation inside it propagates to
                // the catch below, and any other failure just leaves both values null.
                TryReadDefender(token, out defenderRealtime, out defenderMode);
                var products = new List<AntivirusProductInput>();
                var scope = new System.Management.ManagementScope(@"\\.\root\SecurityCenter2"); scope.Connect();
                const string query = "SELECT displayName, productState FROM AntiVirusProduct";
                using (var searcher = new System.Management.ManagementObjectSearcher(scope, new System.Management.ObjectQuery(query)))
                using (var results = searcher.Get())
                    foreach (System.Management.ManagementBaseObject product in results) {
                        using (product) { token.ThrowIfCancellationRequested();
                            // Rows are checked before adding, so a 17th row returns a Gap instead
                            // of a truncated list.
                            if (products.Count >= MaximumProducts) return AntivirusOverlapSnapshot.Gap("The antivirus product inventory exceeded its bounded cap.");
                            products.Add(new AntivirusProductInput { Name = Text(product["displayName"]), ProductState = product["productState"] }); }
                    }
                // Readable is passed as true here because reaching this line means the WMI
                // enumeration completed.
                return FromProducts(true, products, defenderRealtime, defenderMode); }
            catch (OperationCanceledException) { return AntivirusOverlapSnapshot.Gap("Antivirus overlap collection was cancelled."); }
            catch (Exception) { return AntivirusOverlapSnapshot.Gap("Windows Security Center antivirus evidence could not be read."); }
        }
        /// <summary>
        /// Accepts a null product sequence and returns a readable snapshot with all counts at zero.
        /// </summary>
        internal static AntivirusOverlapSnapshot FromProducts(bool readable, IEnumerable<AntivirusProductInput> products, bool? defenderRealtime, string defenderMode) {
            if (!readable) return AntivirusOverlapSnapshot.Gap("Antivirus evidence was unavailable.");
            var snapshot = new AntivirusOverlapSnapshot { Readable = true, Limitation = "Only aggregate product-state counts were retained; product names, identifiers, paths and provider details were not exported." };
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (products != null) foreach (AntivirusProductInput product in products) {
                // Nameless entries cannot be deduplicated, so each one counts once as registered
                // and unknown, subject to the same cap.
                if (product == null || string.IsNullOrWhiteSpace(product.Name)) {
                    if (snapshot.RegisteredProducts >= MaximumProducts) return AntivirusOverlapSnapshot.Gap("The antivirus product inventory exceeded its bounded cap."); snapshot.RegisteredProducts++; snapshot.UnknownProducts++; continue; }
                // Duplicates are skipped before the cap check, so repeated names do not use up the
                // 16 slots.
                string name = product.Name.Trim(); if (!names.Add(name)) continue;
                // The check runs before the increment: with 16 products already counted, a further
                // distinct name returns a Gap.
                if (snapshot.RegisteredProducts >= MaximumProducts) return AntivirusOverlapSnapshot.Gap("The antivirus product inventory exceeded its bounded cap."); snapshot.RegisteredProducts++;
                AntivirusRealtimeState state = Resolve(name, product.ProductState, defenderRealtime, defenderMode);
                if (state == AntivirusRealtimeState.Enabled) snapshot.ActiveProducts++;
                else if (state == AntivirusRealtimeState.Disabled) snapshot.DisabledProducts++;
                else snapshot.UnknownProducts++;
            }
            // With the paths above, the counts always balance; this check is a final guard before
            // the snapshot is released.
            return CountsValid(snapshot) ? snapshot : AntivirusOverlapSnapshot.Gap("Antivirus aggregate counts were inconsistent.");
        }
        /// <summary>
        /// Reads the second-lowest byte of the value. Example: 0x061000 shifts to 0x0610, and
        /// masking leaves 0x10, which gives Enabled. A byte of 0x00 gives Disabled, and any other
        /// byte gives Unknown.
        /// </summary>
        internal static AntivirusRealtimeState Parse(object productState) {
            try {
                uint value = Convert.ToUInt32(productState, CultureInfo.InvariantCulture);
                // Values wider than 24 bits are not interpreted; conversion failures, such as
                // negative numbers, fall to the catch as Unknown.
                if (value > 0xFFFFFFu) return AntivirusRealtimeState.Unknown;
                uint realtime = (value >> 8) & 0xFFu;
                return realtime == 0x10 ? AntivirusRealtimeState.Enabled : (realtime == 0x00 ? AntivirusRealtimeState.Disabled : AntivirusRealtimeState.Unknown);
            } catch (Exception) { return AntivirusRealtimeState.Unknown; }
        }
        /// <summary>
        /// Products whose names do not match Defender always use the productState bits; for
        /// Defender, mode and the real-time flag are consulted first.
        /// </summary>
        private static AntivirusRealtimeState Resolve(string name, object raw, bool? defenderRealtime, string defenderMode) {
            if (!IsDefender(name)) return Parse(raw);
            // A passive-style running mode counts as Disabled even if RealTimeProtectionEnabled
            // reads true.
            if (IsPassive(defenderMode)) return AntivirusRealtimeState.Disabled;
            // The boolean is trusted only when the mode is blank or exactly Normal; any other mode
            // falls back to the productState bits.
            if (defenderRealtime.HasValue && (string.IsNullOrWhiteSpace(defenderMode) || string.Equals(defenderMode.Trim(), "Normal", StringComparison.OrdinalIgnoreCase)))
                return defenderRealtime.Value ? AntivirusRealtimeState.Enabled : AntivirusRealtimeState.Disabled;
            return Parse(raw);
        }
        /// <summary>
        /// Substring match, case-insensitive, so any display name containing either phrase is
        /// treated as Defender.
        /// </summary>
        private static bool IsDefender(string name) { return name.IndexOf("Windows Defender", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Microsoft Defender", StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// Exact, case-insensitive comparison after trimming against four mode strings; null or
        /// blank means not passive.
        /// </summary>
        private static bool IsPassive(string mode) {
            if (string.IsNullOrWhiteSpace(mode)) return false; string value = mode.Trim();
            return string.Equals(value, "Passive", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "Passive Mode", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "SxS Passive Mode", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "EDR Block Mode", StringComparison.OrdinalIgnoreCase);
        }
        private static void TryReadDefender(CancellationToken token, out bool? realtime, out string mode) {
            realtime = null; mode = null;
            try {
                var scope = new System.Management.ManagementScope(@"\\.\root\Microsoft\Windows\Defender"); scope.Connect();
                const string query = "SELECT RealTimeProtectionEnabled, AMRunningMode FROM MSFT_MpComputerStatus";
                using (var searcher = new System.Management.ManagementObjectSearcher(scope, new System.Management.ObjectQuery(query)))
                using (var results = searcher.Get())
                    foreach (System.Management.ManagementBaseObject status in results) {
                        using (status) { token.ThrowIfCancellationRequested();
                            // A null property leaves realtime null, which makes Resolve fall back
                            // to productState.
                            if (status["RealTimeProtectionEnabled"] != null) realtime = Convert.ToBoolean(status["RealTimeProtectionEnabled"], CultureInfo.InvariantCulture);
                            // Only the first status row is used.
                            mode = Text(status["AMRunningMode"]); break; }
                    }
            } catch (OperationCanceledException) { throw; } catch (Exception) { realtime = null; mode = null; }
        }
        /// <summary>
        /// Normalises WMI values: null, empty or whitespace become null; anything else is trimmed.
        /// </summary>
        private static string Text(object value) {
            if (value == null) return null; string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        private static bool CountsValid(AntivirusOverlapSnapshot s) {
            return s.RegisteredProducts >= 0 && s.RegisteredProducts <= MaximumProducts && s.ActiveProducts >= 0 && s.DisabledProducts >= 0 && s.UnknownProducts >= 0 &&
                s.ActiveProducts + s.DisabledProducts + s.UnknownProducts == s.RegisteredProducts;
        }
        /// <summary>
        /// Blank input gets a default sentence; otherwise the trimmed text is cut to its first 256
        /// characters.
        /// </summary>
        internal static string Limit(string value) { if (string.IsNullOrWhiteSpace(value)) return "Antivirus overlap evidence was unavailable."; string text = value.Trim(); return text.Length <= 256 ? text : text.Substring(0, 256); }
    }
    internal static class AntivirusOverlapRule {
        /// <summary>
        /// The checks run in order: unreadable, then any unknown product, then two or more active
        /// products, else healthy. Example: 2 active and 1 unknown gives could_not_check, while 2
        /// active and 0 unknown gives attention.
        /// </summary>
        internal static EssentialCheckResult Evaluate(DateTime observedAtUtc, AntivirusOverlapSnapshot snapshot) {
            string timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            if (snapshot == null || !snapshot.Readable) return Result(timestamp, "could_not_check", "information", "unknown", "A sobreposição de antivírus não pôde ser verificada", "O Windows Security Center não devolveu evidência completa.", snapshot == null ? "No evidence." : snapshot.Limitation, "Nenhuma alteração é recomendada a partir de evidência incompleta.", Unknown());
            // A single unknown product blocks any conclusion, even when two active products are
            // already counted.
            if (snapshot.UnknownProducts > 0) return Result(timestamp, "could_not_check", "information", "unknown", "Há estados de antivírus que ficaram desconhecidos", "Pelo menos um produto registado não permitiu confirmar o estado da protecção em tempo real.", snapshot.Limitation, "Confirma o estado no Windows Security antes de decidir qualquer alteração.", Unknown());
            var evidence = Evidence(snapshot);
            // The fixed note about Security Center lag is appended to the snapshot limitation,
            // which starts with a space-free sentence.
            if (snapshot.ActiveProducts >= 2) return Result(timestamp, "attention", "high", "high", "Vários motores antivírus reportam protecção em tempo real activa", "O Windows Security Center reportou pelo menos dois produtos distintos activos; isto pode duplicar análise de ficheiros.", snapshot.Limitation + " O estado do Security Center pode ficar temporariamente desactualizado durante instalações ou remoções.", "Confirma os produtos no Windows Security e decide manualmente qual deve permanecer activo; o Lordalix não removeu nem desactivou nada.", evidence);
            // Zero and one active product both count as healthy; only the summary sentence
            // differs.
            return Result(timestamp, "healthy", "healthy", "confirmed", "Não foi confirmada sobreposição de antivírus em tempo real", snapshot.ActiveProducts == 1 ? "Foi confirmado um produto activo, sem um segundo motor activo." : "Nenhum produto registado reportou um segundo motor activo; isto não prova que o PC esteja protegido.", snapshot.Limitation, "Nenhuma alteração é recomendada por esta verificação de sobreposição.", evidence);
        }
        /// <summary>
        /// Used by both could_not_check outcomes, so no counts are exported when the reading is
        /// incomplete.
        /// </summary>
        private static List<EssentialEvidence> Unknown() { return new List<EssentialEvidence>{ Item("Completude da leitura", "Unknown", "Windows Security Center aggregate") }; }
        private static List<EssentialEvidence> Evidence(AntivirusOverlapSnapshot s) { return new List<EssentialEvidence>{ Item("Produtos registados", s.RegisteredProducts.ToString(CultureInfo.InvariantCulture), "SecurityCenter2 aggregate"), Item("Protecção em tempo real activa", s.ActiveProducts.ToString(CultureInfo.InvariantCulture), "SecurityCenter2 aggregate"), Item("Protecção em tempo real inactiva", s.DisabledProducts.ToString(CultureInfo.InvariantCulture), "SecurityCenter2 aggregate"), Item("Estado desconhecido", s.UnknownProducts.ToString(CultureInfo.InvariantCulture), "SecurityCenter2 aggregate") }; }
        private static EssentialEvidence Item(string label, string value, string source) { return new EssentialEvidence { label = label, value = value, source = source }; }
        /// <summary>
        /// Every result from this rule carries id antivirus_overlap and area security, and takes
        /// its timestamp in round-trip UTC format.
        /// </summary>
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, List<EssentialEvidence> evidence) { return new EssentialCheckResult { id = "antivirus_overlap", area = "security", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = timestamp, evidence = evidence }; }
    }
}
