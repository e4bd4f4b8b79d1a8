/*
 * Reads the Windows local time and last boot time from WMI, converts both to UTC and compares
 * them. Collect stores the clock and, when it parses, the boot time as the reference, and
 * FromValues builds the same shape from supplied times. SystemClockRule.Evaluate flags a clock
 * more than a day behind the reference and treats one more than a day ahead as inconclusive.
 * EvaluateStrict additionally refuses to call a clock healthy when no reference exists.
 */
using System;
using System.Globalization;
using System.Management;
using System.Threading;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>Collects only local clock values. No event details are exported.</summary>
    internal static class SystemClockCollector
    {
        /// <summary>
        /// Only the first Win32_OperatingSystem row is used, because the loop breaks after it.
        /// </summary>
        internal static SystemClockSnapshot Collect(CancellationToken token)
        {
            if (token.IsCancellationRequested) return SystemClockSnapshot.Gap("System-clock collection was cancelled.");
            try
            {
                DateTime? current = null; DateTime? boot = null;
                using (var searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT LocalDateTime,LastBootUpTime FROM Win32_OperatingSystem"))
                using (var results = searcher.Get())
                    foreach (ManagementObject row in results) { token.ThrowIfCancellationRequested(); current = ParseWmi(row["LocalDateTime"]); boot = ParseWmi(row["LastBootUpTime"]); row.Dispose(); break; }
                // A missing or unparsable local time is a gap, whereas a missing boot time only
                // leaves the reference empty.
                if (current == null) return SystemClockSnapshot.Gap("The Windows clock was not readable.");
                // Reference names its source only when a boot time was parsed, matching
                // NewestReferenceUtc being set.
                return new SystemClockSnapshot
                {
                    Readable = true,
                    CurrentUtc = current.Value,
                    NewestReferenceUtc = boot,
                    Reference = boot.HasValue ? "Win32_OperatingSystem.LastBootUpTime" : null,
                    Limitation = "Only local aggregate timestamps were retained; event details, users, domains, time-zone names and NTP peers were not exported."
                };
            }
            catch (OperationCanceledException) { return SystemClockSnapshot.Gap("System-clock collection was cancelled."); }
            catch (Exception) { return SystemClockSnapshot.Gap("Local system-clock evidence could not be read."); }
        }

        /// <summary>
        /// Converts a WMI datetime string to UTC; null, or a string that fails to convert, gives
        /// null instead of an exception.
        /// </summary>
        private static DateTime? ParseWmi(object value)
        {
            try { return value == null ? (DateTime?)null : ManagementDateTimeConverter.ToDateTime(Convert.ToString(value, CultureInfo.InvariantCulture)).ToUniversalTime(); }
            catch { return null; }
        }

        internal static SystemClockSnapshot FromValues(bool readable, DateTime currentUtc, DateTime? referenceUtc, string reference)
        {
            // Unspecified kinds are refused because converting them to UTC would assume a time
            // zone; Local and Utc values are both normalised below.
            if (!readable || currentUtc.Kind == DateTimeKind.Unspecified || (referenceUtc.HasValue && referenceUtc.Value.Kind == DateTimeKind.Unspecified))
                return SystemClockSnapshot.Gap("System-clock evidence was incomplete.");
            return new SystemClockSnapshot
            {
                Readable = true,
                CurrentUtc = currentUtc.ToUniversalTime(),
                NewestReferenceUtc = referenceUtc.HasValue ? referenceUtc.Value.ToUniversalTime() : (DateTime?)null,
                Reference = reference,
                Limitation = "Only local aggregate timestamps were retained; event details, users, domains, time-zone names and NTP peers were not exported."
            };
        }
    }

    /// <summary>Evaluates only locally corroborated contradictions; event detail text is never used.</summary>
    internal static class SystemClockRule
    {
        /// <summary>
        /// For a readable snapshot without a reference, this returns could_not_check with only the
        /// local clock as evidence, whereas Evaluate would report healthy. Null and unreadable
        /// snapshots fall through to Evaluate.
        /// </summary>
        internal static EssentialCheckResult EvaluateStrict(DateTime at, SystemClockSnapshot s)
        {
            if (s != null && s.Readable && s.NewestReferenceUtc == null)
            {
                var ev = new System.Collections.Generic.List<EssentialEvidence>();
                ev.Add(new EssentialEvidence { label = "Relógio local", value = s.CurrentUtc.ToString("o", CultureInfo.InvariantCulture), source = "Win32_OperatingSystem.LocalDateTime" });
                return Result(at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture), "could_not_check", "information", "unknown", "A referência temporal local não está disponível", "Sem uma referência local válida não é possível concluir se o relógio está correcto.", s.Limitation, "Confirma manualmente a data e hora do Windows.", ev);
            }
            return Evaluate(at, s);
        }
        internal static EssentialCheckResult Evaluate(DateTime at, SystemClockSnapshot s)
        {
            string ts = at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            var ev = new System.Collections.Generic.List<EssentialEvidence>();
            // A default CurrentUtc is treated as unreadable, since no clock value was stored.
            if (s == null || !s.Readable || s.CurrentUtc == default(DateTime))
            {
                ev.Add(new EssentialEvidence { label = "Disponibilidade da evidência", value = "Unknown", source = "Read-only local clock aggregate" });
                return Result(ts, "could_not_check", "information", "unknown", "O relógio do sistema não pôde ser verificado", "A evidência local do relógio ficou desconhecida ou incompleta.", s == null ? "No evidence." : s.Limitation, "Nenhuma alteração foi feita.", ev);
            }
            ev.Add(new EssentialEvidence { label = "Relógio local", value = s.CurrentUtc.ToString("o", CultureInfo.InvariantCulture), source = "Win32_OperatingSystem.LocalDateTime" });
            if (s.NewestReferenceUtc.HasValue)
            {
                ev.Add(new EssentialEvidence { label = "Referência local mais recente", value = s.NewestReferenceUtc.Value.ToString("o", CultureInfo.InvariantCulture), source = s.Reference ?? "Local timestamp aggregate" });
                // A positive delta means the clock is ahead of the reference. A reference 30 hours
                // after the clock gives -30 and the attention branch; with the boot time as
                // reference, three days of uptime give +72 and the inconclusive branch.
                TimeSpan delta = s.CurrentUtc - s.NewestReferenceUtc.Value;
                // Exactly -24 hours is not below -24, so that case stays healthy.
                if (delta.TotalHours < -24) return Result(ts, "attention", "high", "confirmed", "O relógio parece estar atrás da evidência local", "O relógio local está mais de 24 horas atrás de um timestamp local mais recente; isto é uma contradição material.", s.Limitation, "Confirma manualmente a data e hora do Windows; nenhuma alteração foi feita.", ev);
                if (delta.TotalHours > 24) return Result(ts, "could_not_check", "information", "unknown", "A evidência temporal é inconsistente", "O relógio está muito à frente da referência local; o registo pode estar desactualizado e não permite concluir uma falha.", s.Limitation, "Confirma manualmente a data e hora e a origem dos registos.", ev);
            }
            // Reached with no reference, or with a delta between -24 and +24 hours inclusive.
            return Result(ts, "healthy", "healthy", "confirmed", "O relógio local está dentro do intervalo observado", "Não foi observada uma contradição material entre o relógio e a referência local disponível.", s.Limitation, "Nenhuma alteração é recomendada.", ev);
        }
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, System.Collections.Generic.List<EssentialEvidence> evidence)
        {
            // The fixed id and area tie every outcome of this rule to one check.
            return new EssentialCheckResult { id = "system_clock", area = "system", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = timestamp, evidence = evidence };
        }
    }
}
