/*
 * Turns a StorageSenseSnapshot into a storage_sense EssentialCheckResult with evidence for each
 * cleanup switch and the Downloads age. A missing or unreadable snapshot gives could_not_check
 * with information severity. Any readable snapshot is reported as healthy, with the title and
 * summary chosen by whether the master switch is on and a positive Downloads age is set. The check
 * only describes the policy and alters no settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lordalix.PcDiagnostics.Engine {
    internal static class StorageSenseRule {
        /// <summary>
        /// Base path for the evidence sources; each entry appends the name of the registry value it
        /// reports, matching the names the collector reads.
        /// </summary>
        private const string Source = @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy";

        internal static EssentialCheckResult Evaluate(DateTime observedAtUtc, StorageSenseSnapshot snapshot) {
            string timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            if (snapshot == null || !snapshot.Readable) {
                return Result(timestamp, "could_not_check", "information", "unknown", "Storage Sense não pôde ser verificado", "A evidência local não foi suficiente para interpretar a política de limpeza.", snapshot == null ? "Não foi devolvida nenhuma observação." : snapshot.Limitation, "Nenhuma alteração é recomendada com evidência incompleta.", new List<EssentialEvidence> { new EssentialEvidence { label="Disponibilidade da evidência", value="Unknown", source="Read-only Storage Sense policy in HKCU" } });
            }
            // Downloads age shows "Not configured" when null and "0 days" when zero, so the
            // evidence keeps the two apart even though neither counts as a deadline below.
            List<EssentialEvidence> evidence = new List<EssentialEvidence> {
                new EssentialEvidence { label="Storage Sense", value=snapshot.MasterEnabled ? "Enabled" : "Disabled", source=Source+"\\01" },
                new EssentialEvidence { label="Temporary files", value=snapshot.TemporaryFilesEnabled ? "Enabled" : "Disabled", source=Source+"\\04" },
                new EssentialEvidence { label="Recycle Bin", value=snapshot.RecycleBinEnabled ? "Enabled" : "Disabled", source=Source+"\\08" },
                new EssentialEvidence { label="Downloads cleanup", value=snapshot.DownloadsEnabled ? "Enabled" : "Disabled", source=Source+"\\32" },
                new EssentialEvidence { label="Downloads age", value=snapshot.DownloadsAgeDays.HasValue ? snapshot.DownloadsAgeDays.Value.ToString(CultureInfo.InvariantCulture)+" days" : "Not configured", source=Source+"\\512" }
            };
            // An age of zero, or the master switch off, is not counted as a configured Downloads
            // deadline and falls through to the general result.
            if (snapshot.MasterEnabled && snapshot.DownloadsEnabled && snapshot.DownloadsAgeDays.HasValue && snapshot.DownloadsAgeDays.Value > 0) {
                return Result(timestamp, "healthy", "healthy", "confirmed", "Storage Sense está configurado para limpeza automática", "A política do utilizador está legível; a limpeza de Downloads tem um prazo configurado.", "Isto descreve a política, não confirma que ficheiros foram removidos nem quanto espaço será libertado.", "Confirma em Definições > Sistema > Armazenamento > Storage Sense que o prazo de Downloads é intencional.", evidence);
            }
            // Reached when the master switch is off, Downloads cleanup is off, or no positive age
            // is set; for example master on, Downloads on and an age of 0 give the "Storage Sense
            // está configurado" title.
            return Result(timestamp, "healthy", "healthy", "confirmed", snapshot.MasterEnabled ? "Storage Sense está configurado" : "Storage Sense está desligado", snapshot.MasterEnabled ? "A política local foi lida sem um prazo activo de limpeza de Downloads." : "A política local indica que a limpeza automática não está activa para este utilizador.", "Esta verificação não mede espaço livre nem altera definições.", "Nenhuma alteração é recomendada por esta verificação informativa.", evidence);
        }

        /// <summary>
        /// Fixes id to storage_sense and area to storage for every result.
        /// </summary>
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, List<EssentialEvidence> evidence) {
            return new EssentialCheckResult { id="storage_sense", area="storage", outcome=outcome, severity=severity, confidence=confidence, title=title, summary=summary, limitation=limitation, recommendedAction=action, observedAtUtc=timestamp, evidence=evidence };
        }
    }
}
