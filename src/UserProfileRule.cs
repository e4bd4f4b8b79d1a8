/*
 * Turns a user-profile snapshot into the user_profile check result, using Portuguese user-facing
 * text. A null, unreadable or Unknown-state snapshot gives could_not_check with a single
 * completeness row. Temporary and LoadFailed give attention with high severity, and any other
 * state gives healthy. The four evidence rows carry the state name, both event counts and the
 * backup-key flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lordalix.PcDiagnostics.Engine
{
    internal static class UserProfileRule
    {
        internal static EssentialCheckResult Evaluate(DateTime observedAtUtc, UserProfileSnapshot snapshot)
        {
            string timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            // Unknown is rejected even when Readable is true, so no result ever reports confirmed
            // with an unknown state.
            if (snapshot == null || !snapshot.Readable || snapshot.State == UserProfileState.Unknown)
                return Result(timestamp, "could_not_check", "information", "unknown",
                    "O perfil do utilizador não pôde ser verificado",
                    "O registo, a sessão ou o histórico local ficou incompleto.",
                    snapshot == null ? "No evidence." : snapshot.Limitation,
                    "Não tires conclusões nem alteres ProfileList a partir de evidência incompleta.",
                    new List<EssentialEvidence> { Evidence("Completude da leitura", "Unknown", "Read-only current-user profile aggregate") });

            // State.ToString writes the enum name, for example Temporary. Counts use the invariant
            // culture, so they have no group separators.
            List<EssentialEvidence> evidence = new List<EssentialEvidence> {
                Evidence("Estado do perfil", snapshot.State.ToString(), "ProfileList and current-session event correlation"),
                Evidence("Eventos de perfil temporário", snapshot.TemporaryEvents.ToString(CultureInfo.InvariantCulture), "User Profiles Service aggregate"),
                Evidence("Eventos de falha de carregamento", snapshot.LoadFailureEvents.ToString(CultureInfo.InvariantCulture), "User Profiles Service aggregate"),
                Evidence("Chave de perfil .bak", snapshot.BackupProfileKey ? "Yes" : "No", "ProfileList aggregate")
            };
            // Temporary is checked before LoadFailed. FromValues assigns exactly one state, so the
            // order only matters if a snapshot is built some other way.
            if (snapshot.State == UserProfileState.Temporary)
                return Result(timestamp, "attention", "high", "confirmed",
                    "O Windows carregou um perfil temporário",
                    "O caminho carregado difere do perfil registado e há eventos desta sessão que confirmam um perfil temporário. Isto não prova que os ficheiros originais tenham sido perdidos.",
                    snapshot.Limitation,
                    "Evita guardar trabalho novo neste perfil; termina sessão e procura suporte antes de alterar o Registry.",
                    evidence);
            if (snapshot.State == UserProfileState.LoadFailed)
                return Result(timestamp, "attention", "high", "confirmed",
                    "O perfil registado falhou ao carregar",
                    "O caminho carregado difere do perfil registado e há eventos de falha desta sessão. Isto não prova perda de dados.",
                    snapshot.Limitation,
                    "Evita alterações manuais ao ProfileList e procura suporte antes de continuar a trabalhar nesta sessão.",
                    evidence);

            // Reached for Normal and for any other state that is neither Unknown, Temporary nor
            // LoadFailed.
            return Result(timestamp, "healthy", "healthy", "confirmed",
                "O perfil actual corresponde ao perfil registado",
                "O caminho carregado e o registo do utilizador coincidem, sem eventos contraditórios nesta sessão.",
                snapshot.Limitation, "Nenhuma alteração é recomendada.", evidence);
        }

        private static EssentialEvidence Evidence(string label, string value, string source)
        {
            return new EssentialEvidence { label = label, value = value, source = source };
        }

        /// <summary>
        /// The id and area are fixed here, so every outcome of this rule reports as user_profile in
        /// the system area.
        /// </summary>
        private static EssentialCheckResult Result(
            string timestamp, string outcome, string severity, string confidence, string title,
            string summary, string limitation, string action, List<EssentialEvidence> evidence)
        {
            return new EssentialCheckResult {
                id = "user_profile", area = "system", outcome = outcome, severity = severity,
                confidence = confidence, title = title, summary = summary,
                limitation = limitation, recommendedAction = action, observedAtUtc = timestamp,
                evidence = evidence
            };
        }
    }
}
