/*
 * Turns a Defender exclusion snapshot into one EssentialCheckResult for the security area.
 * Evaluate picks one of three results: could_not_check when the snapshot is null, unreadable or
 * has an Unknown provider; healthy with no exclusions; or healthy with exclusions present and a
 * sentence about which antivirus is active. The last two attach the same eight evidence items
 * built by Evidence. Every result is built by Result, which fixes the id and area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lordalix.PcDiagnostics.Engine
{
    internal static class DefenderExclusionRule
    {
        internal static EssentialCheckResult Evaluate(DateTime observedAtUtc, DefenderExclusionSnapshot snapshot)
        {
            // Converts to UTC first, then uses the round-trip format with invariant culture so the
            // timestamp text does not depend on the machine's locale.
            var timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            // A null snapshot reports "No evidence." while any other snapshot shows its own
            // limitation, and only a single Unknown completeness item is attached instead of the
            // counts.
            if (snapshot == null || !snapshot.Readable || snapshot.Provider == DefenderProviderKind.Unknown)
            {
                var reason = snapshot == null ? "No evidence." : snapshot.Limitation;
                return Result(timestamp, "could_not_check", "information", "unknown", "As exclusões do Defender não puderam ser verificadas", "A lista local, a política ou o contexto do antivírus activo ficou incompleto.", reason, "Não alteres exclusões a partir de evidência incompleta.", new List<EssentialEvidence> { Item("Completude da leitura", "Unknown", "Read-only Defender exclusion aggregate") });
            }
            var evidence = Evidence(snapshot);
            // Only a zero total counts as no exclusions; the per-kind and per-source counts are
            // not checked separately.
            if (snapshot.TotalExclusions == 0)
                return Result(timestamp, "healthy", "healthy", "confirmed", "Não foram encontradas exclusões do Defender", "As seis fontes locais e de política foram lidas sem exclusões configuradas.", snapshot.Limitation, "Nenhuma alteração é recomendada.", evidence);
            // NoActiveProvider, and any other value that gets this far, takes the third sentence,
            // because Unknown has already returned above.
            var provider = snapshot.Provider == DefenderProviderKind.MicrosoftDefender
                ? "O Microsoft Defender está activo, pelo que estas exclusões podem afectar a análise."
                : snapshot.Provider == DefenderProviderKind.ThirdParty
                    ? "Outro antivírus está activo; as exclusões registadas no Defender podem estar inactivas."
                    : "Nenhum antivírus activo foi confirmado; o efeito actual das exclusões é limitado a este contexto.";
            // A nonzero total still gives healthy severity and confirmed confidence; the provider
            // and breadth only change the wording, and the snapshot limitation is appended after
            // the legitimate-use sentence.
            return Result(timestamp, "healthy", "healthy", "confirmed", "Existem exclusões do Defender configuradas", provider + " A presença ou amplitude de uma exclusão é informação e não prova software malicioso.", "Exclusões amplas podem ser legítimas para builds, máquinas virtuais, cópias de segurança ou funções de servidor. " + snapshot.Limitation, "Confirma se as exclusões ainda são necessárias; não as removas sem compreender o workload afectado.", evidence);
        }
        /// <summary>
        /// Eight items in a fixed order, with the provider shown as its name and each count as
        /// invariant-culture text.
        /// </summary>
        private static List<EssentialEvidence> Evidence(DefenderExclusionSnapshot snapshot)
        {
            return new List<EssentialEvidence>
            {
                Item("Contexto do antivírus", ProviderValue(snapshot.Provider), "Windows Security Center provider class"),
                Item("Exclusões totais", snapshot.TotalExclusions, "Defender exclusion aggregate"),
                Item("Exclusões de paths", snapshot.PathExclusions, "Defender exclusion kind aggregate"),
                Item("Exclusões de processos", snapshot.ProcessExclusions, "Defender exclusion kind aggregate"),
                Item("Exclusões de extensões", snapshot.ExtensionExclusions, "Defender exclusion kind aggregate"),
                Item("Exclusões locais", snapshot.LocalExclusions, "Local configuration aggregate"),
                Item("Exclusões por política", snapshot.PolicyExclusions, "Policy aggregate"),
                Item("Exclusões amplas", snapshot.BroadExclusions, "Transient breadth classification aggregate")
            };
        }
        /// <summary>
        /// Maps the three known provider kinds to their names; any other value, including Unknown,
        /// becomes "Unknown".
        /// </summary>
        private static string ProviderValue(DefenderProviderKind provider) { return provider == DefenderProviderKind.MicrosoftDefender ? "MicrosoftDefender" : provider == DefenderProviderKind.ThirdParty ? "ThirdParty" : provider == DefenderProviderKind.NoActiveProvider ? "NoActiveProvider" : "Unknown"; }
        private static EssentialEvidence Item(string label, int value, string source) { return Item(label, value.ToString(CultureInfo.InvariantCulture), source); }
        private static EssentialEvidence Item(string label, string value, string source) { return new EssentialEvidence { label = label, value = value, source = source }; }
        /// <summary>
        /// Every result shares the id defender_exclusion and the area security; the caller supplies
        /// the outcome, severity, confidence and texts.
        /// </summary>
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, List<EssentialEvidence> evidence)
        {
            return new EssentialCheckResult { id = "defender_exclusion", area = "security", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = timestamp, evidence = evidence };
        }
    }
}
