/*
 * Collects and grades restore-point state, and declares a snapshot for app-package integrity
 * counts. SystemProtectionCollector reads SystemRestoreConfig to learn whether protection is on.
 * It then walks the SystemRestore instances to count points and find the newest creation time,
 * which becomes an age in whole days. SystemProtectionRule turns the snapshot into one
 * EssentialCheckResult in Portuguese, and FromValues applies the same completeness checks to
 * values a caller supplies. Cancellation and WMI failures are caught and returned as an unreadable
 * snapshot with a Limitation text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>
    /// Restore-point state. Readable depends only on SystemRestoreConfig's first instance reporting
    /// RPSessionInterval; the restore-point count and age are collected on top of that.
    /// </summary>
    internal sealed class SystemProtectionSnapshot
    {
        public bool Readable { get; set; }
        public bool? ProtectionEnabled { get; set; }
        public int? RestorePointCount { get; set; }
        public int? LatestAgeDays { get; set; }
        public bool? ShadowStorageObserved { get; set; }
        public string Limitation { get; set; }
        public static SystemProtectionSnapshot Unreadable(string limitation)
        {
            return new SystemProtectionSnapshot
            {
                Readable = false,
                Limitation = limitation
            };
        }
    }

    internal static class SystemProtectionCollector
    {
        /// <summary>
        /// The configuration query runs before the restore-point query. A failure in either query,
        /// an invalid timestamp or more than 64 points discards everything gathered so far.
        /// ShadowStorageObserved is not read here and stays null.
        /// </summary>
        internal static SystemProtectionSnapshot Collect(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return SystemProtectionSnapshot.Unreadable("System Protection collection was cancelled.");
            try
            {
                bool? enabled = null;
                using (ManagementObjectSearcher configuration = new ManagementObjectSearcher(
                    @"root\default", "SELECT RPSessionInterval FROM SystemRestoreConfig"))
                using (ManagementObjectCollection values = configuration.Get())
                {
                    // Windows reports RPSessionInterval 0 when System Restore is disabled, so the
                    // first instance's 0 gives false and any other number true; an empty result or
                    // a missing value gives null, which makes the snapshot unreadable.
                    foreach (ManagementObject value in values)
                    {
                        object interval = value["RPSessionInterval"];
                        value.Dispose();
                        // Convert.ToInt64 throws on a non-numeric value; the outer handler catches
                        // it and the snapshot becomes unreadable.
                        if (interval != null) enabled = Convert.ToInt64(interval, CultureInfo.InvariantCulture) != 0;
                        break;
                    }
                }
                // Checked before the second query starts, so a cancellation during the first query
                // stops the work here.
                cancellationToken.ThrowIfCancellationRequested();
                int count = 0; DateTime? latest = null;
                using (ManagementObjectSearcher restores = new ManagementObjectSearcher(
                    @"root\default", "SELECT CreationTime FROM SystemRestore"))
                using (ManagementObjectCollection values = restores.Get())
                {
                    foreach (ManagementObject value in values)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The check runs before counting, so up to 64 points are accepted. A 65th
                        // makes the whole read unreadable instead of reporting a truncated count.
                        if (count >= 64)
                        {
                            value.Dispose();
                            return SystemProtectionSnapshot.Unreadable("The restore-point inventory exceeded its safety limit.");
                        }
                        count++;
                        string raw = Convert.ToString(value["CreationTime"], CultureInfo.InvariantCulture);
                        DateTime parsed;
                        if (!TryParseDmtf(raw, out parsed)) { value.Dispose(); return SystemProtectionSnapshot.Unreadable("A restore-point timestamp was invalid."); }
                        // Keeps the newest timestamp, so the enumeration order does not matter.
                        if (!latest.HasValue || parsed > latest.Value) latest = parsed;
                        value.Dispose();
                    }
                }
                return new SystemProtectionSnapshot
                {
                    Readable = enabled != null,
                    ProtectionEnabled = enabled,
                    RestorePointCount = count,
                    LatestAgeDays = latest == null ? (int?)null : Math.Max(0, (int)(DateTime.UtcNow - latest.Value.ToUniversalTime()).TotalDays),
                    ShadowStorageObserved = null,
                    Limitation = "Restore Point descriptions, volume names and backup contents were not read."
                };
            }
            catch (OperationCanceledException)
            { return SystemProtectionSnapshot.Unreadable("System Protection collection was cancelled."); }
            catch (Exception)
            { return SystemProtectionSnapshot.Unreadable("System Protection evidence could not be read."); }
        }
        /// <summary>
        /// For example, count 0 with a null age is readable, count 3 with a null age is not, and a
        /// null enabled always fails.
        /// </summary>
        internal static SystemProtectionSnapshot FromValues(bool? enabled, int? count, int? latestAgeDays, bool? shadowStorageObserved, bool readable)
        {
            // Every field except shadow storage is required, but the age may be null when there
            // are no points; negative count or age values are rejected.
            if (!readable || enabled == null || count == null || count.Value < 0 || (latestAgeDays == null ? count.Value > 0 : latestAgeDays.Value < 0))
                return SystemProtectionSnapshot.Unreadable("System Protection evidence was unavailable or incomplete.");
            return new SystemProtectionSnapshot { Readable = true, ProtectionEnabled = enabled, RestorePointCount = count, LatestAgeDays = latestAgeDays, ShadowStorageObserved = shadowStorageObserved, Limitation = "Restore Point descriptions, volume names and backup contents were not read." };
        }

        /// <summary>
        /// Rejects blank strings and ones shorter than 14 characters before converting. The
        /// converted time is normalised to UTC, and any time more than five minutes past now is
        /// rejected, so a timestamp slightly ahead still passes. Conversion exceptions return
        /// false.
        /// </summary>
        private static bool TryParseDmtf(string value, out DateTime parsed)
        {
            parsed = default(DateTime);
            if (string.IsNullOrWhiteSpace(value) || value.Length < 14) return false;
            try
            {
                parsed = ManagementDateTimeConverter.ToDateTime(value).ToUniversalTime();
                return parsed <= DateTime.UtcNow.AddMinutes(5);
            }
            catch (Exception) { return false; }
        }
    }

    internal static class SystemProtectionRule
    {
        /// <summary>
        /// Unreadable or incomplete evidence comes first, then protection disabled (medium), then
        /// zero points (low), otherwise healthy. A null age is complete evidence only with zero
        /// points, where there is no latest point to age.
        /// </summary>
        internal static EssentialCheckResult Evaluate(DateTime observedAtUtc, SystemProtectionSnapshot snapshot)
        {
            string timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            // These checks repeat FromValues, so a snapshot built directly with Readable true but
            // missing fields still reports could_not_check.
            if (snapshot == null || !snapshot.Readable || snapshot.ProtectionEnabled == null || snapshot.RestorePointCount == null || (snapshot.LatestAgeDays == null && snapshot.RestorePointCount.Value > 0))
            {
                return Result(timestamp, "could_not_check", "information", "unknown",
                    "A protecção do sistema não pôde ser verificada",
                    "O estado dos pontos de restauro ficou desconhecido; não foi assumido que existe ou não existe recuperação.",
                    snapshot == null ? "Não foi devolvida nenhuma observação." : snapshot.Limitation,
                    "Nenhuma alteração é recomendada com evidência incompleta.",
                    new List<EssentialEvidence> { new EssentialEvidence { label = "Disponibilidade da evidência", value = "Unknown", source = "Read-only SystemRestore configuration" } });
            }
            List<EssentialEvidence> evidence = new List<EssentialEvidence>
            {
                new EssentialEvidence { label = "Protecção do sistema", value = snapshot.ProtectionEnabled.Value ? "Enabled" : "Disabled", source = "Read-only SystemRestore configuration" },
                new EssentialEvidence { label = "Pontos de restauro", value = snapshot.RestorePointCount.Value.ToString(CultureInfo.InvariantCulture), source = "Read-only SystemRestore aggregate" }
            };
            // The age row is added only when a latest point exists.
            if (snapshot.LatestAgeDays != null)
                evidence.Add(new EssentialEvidence { label = "Idade do mais recente", value = snapshot.LatestAgeDays.Value.ToString(CultureInfo.InvariantCulture) + " days", source = "Read-only SystemRestore aggregate" });
            // Disabled protection takes precedence even when points exist; e.g. enabled false with
            // 5 points gives medium attention, not healthy.
            if (!snapshot.ProtectionEnabled.Value)
            {
                return Result(timestamp, "attention", "medium", "confirmed",
                    "A protecção do sistema está desactivada", "O Windows reporta a protecção global do sistema como desactivada.",
                    "System Restore não é um backup completo e nenhuma alteração foi feita.",
                    "Revê a Protecção do Sistema no Windows se esta configuração não for intencional.", evidence);
            }
            // Reached only with protection enabled, so zero points here means an enabled
            // configuration with nothing to restore.
            if (snapshot.RestorePointCount.Value == 0)
            {
                return Result(timestamp, "attention", "low", "confirmed",
                    "Não há pontos de restauro reportados", "A leitura foi completa mas não encontrou pontos de restauro.",
                    "A ausência pode ser recente ou intencional; System Restore não substitui um backup.",
                    "Se necessário, cria um ponto de restauro manualmente nas definições do Windows.", evidence);
            }
            return Result(timestamp, "healthy", "healthy", "confirmed",
                "A protecção do sistema está activa", "A protecção está activa e existem pontos de restauro reportados.",
                "Isto não prova que existe um backup nem que um ponto será suficiente para recuperar o sistema.",
                "Nenhuma alteração é recomendada por esta verificação.", evidence);
        }
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence,
            string title, string summary, string limitation, string action, List<EssentialEvidence> evidence)
        {
            // Fixes id system_protection and area recovery for every outcome.
            return new EssentialCheckResult { id = "system_protection", area = "recovery", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = timestamp, evidence = evidence };
        }
    }

    /// <summary>
    /// Uses public fields. Checked, Present and Missing are plain ints, so an Unknown snapshot
    /// reports them as 0. Only Readable tells an unknown result apart from one with zero counts.
    /// </summary>
    internal sealed class AppPackageIntegritySnapshot
    {
        public bool Readable;
        public int Checked;
        public int Present;
        public int Missing;
        public string Limitation;

        public static AppPackageIntegritySnapshot Unknown(string limitation)
        {
            return new AppPackageIntegritySnapshot { Readable = false, Limitation = limitation };
        }
    }
}
