/*
 * Turns an organisation-join snapshot into the organisation_join check result, using Portuguese
 * user-facing text. A null or unreadable snapshot gives could_not_check with a single completeness
 * row. Otherwise the cloud, domain and MDM states become three evidence rows. The outcome is
 * healthy and confirmed whether or not any registration is found; only the title, summary and
 * advice differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lordalix.PcDiagnostics.Engine
{
    internal static class OrganisationJoinRule
    {
        internal static EssentialCheckResult Evaluate(
            DateTime observedAtUtc, OrganisationJoinSnapshot snapshot)
        {
            // Converted to UTC and then written in round-trip format. ToUniversalTime treats a
            // value of Unspecified kind as local time.
            string timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            // A null snapshot has no limitation of its own, so the fixed text "No evidence." is
            // used instead.
            if (snapshot == null || !snapshot.Readable)
                return Result(timestamp, "could_not_check", "information", "unknown",
                    "A gestão organizacional não pôde ser verificada",
                    "Uma fonte local ficou ilegível, incompleta ou malformada.",
                    snapshot == null ? "No evidence." : snapshot.Limitation,
                    "Nenhuma alteração é recomendada a partir de evidência incompleta.",
                    new List<EssentialEvidence> { Evidence("Completude da leitura", "Unknown", "Read-only local organisation aggregate") });

            List<EssentialEvidence> evidence = new List<EssentialEvidence> {
                Evidence("Registo cloud", State(snapshot.CloudTenant), "CloudDomainJoin aggregate"),
                Evidence("Domínio local", State(snapshot.LocalDomain), "Win32_ComputerSystem aggregate"),
                Evidence("Gestão MDM", State(snapshot.MdmEnrollment), "Windows Enrollments aggregate")
            };
            // Counts how many of the three sources are Registered, giving 0 to 3. Any other enum
            // value counts as not registered, which matches how State labels it.
            int registered = (snapshot.CloudTenant == OrganisationRegistrationState.Registered ? 1 : 0)
                + (snapshot.LocalDomain == OrganisationRegistrationState.Registered ? 1 : 0)
                + (snapshot.MdmEnrollment == OrganisationRegistrationState.Registered ? 1 : 0);
            // One registration or more is still healthy. The advice only asks the user to check
            // with whoever is responsible if they do not recognise the management.
            if (registered > 0)
                return Result(timestamp, "healthy", "healthy", "confirmed",
                    "O Windows reporta gestão organizacional",
                    "Foi confirmado pelo menos um tipo de registo organizacional. Isto é normal em muitos computadores de trabalho ou escola e não prova propriedade indevida nem software malicioso.",
                    snapshot.Limitation,
                    "Se não reconheces esta gestão, contacta o responsável antes de remover registos ou repor o PC.",
                    evidence);
            // Reached only when all three states are something other than Registered.
            return Result(timestamp, "healthy", "healthy", "confirmed",
                "Não foi observado registo organizacional",
                "As três fontes locais allow-listed reportaram estado não registado.",
                snapshot.Limitation, "Nenhuma alteração é recomendada.", evidence);
        }

        /// <summary>
        /// Collapses every value other than Registered to NotRegistered, so the evidence shows only
        /// two labels.
        /// </summary>
        private static string State(OrganisationRegistrationState value)
        {
            return value == OrganisationRegistrationState.Registered ? "Registered" : "NotRegistered";
        }

        private static EssentialEvidence Evidence(string label, string value, string source)
        {
            return new EssentialEvidence { label = label, value = value, source = source };
        }

        /// <summary>
        /// The id and area are fixed here, so all three outcomes of this rule report as
        /// organisation_join in the security area.
        /// </summary>
        private static EssentialCheckResult Result(
            string timestamp, string outcome, string severity, string confidence,
            string title, string summary, string limitation, string action,
            List<EssentialEvidence> evidence)
        {
            return new EssentialCheckResult {
                id = "organisation_join", area = "security", outcome = outcome,
                severity = severity, confidence = confidence, title = title,
                summary = summary, limitation = limitation,
                recommendedAction = action, observedAtUtc = timestamp,
                evidence = evidence
            };
        }
    }
}
