/*
 * Reads three organisation-registration signals from the local machine and reduces each one to
 * Registered or NotRegistered in an OrganisationJoinSnapshot. The signals are the CloudDomainJoin
 * JoinInfo registry key, the PartOfDomain flag of Win32_ComputerSystem read through WMI, and the
 * Enrollments registry subkeys. Collect checks the cancellation token before it starts and between
 * sources, so a cancelled run stops at the next boundary and becomes a gap. Any failure, including
 * an unreadable domain flag, yields a snapshot from Gap with Readable false, so callers must test
 * Readable before reading the three states. Only the aggregate states leave the method.
 */
using System;
using System.Management;
using System.Threading;
using Microsoft.Win32;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>
    /// Registration states of the three local sources. When Readable is false only Limitation
    /// carries meaning.
    /// </summary>
    internal sealed class OrganisationJoinSnapshot
    {
        /// <summary>
        /// False when a source failed or the run was cancelled; the three state fields then keep
        /// their enum defaults and must not be read.
        /// </summary>
        public bool Readable;
        public OrganisationRegistrationState CloudTenant;
        public OrganisationRegistrationState LocalDomain;
        public OrganisationRegistrationState MdmEnrollment;
        /// <summary>
        /// Set on both paths: on a gap it gives the reason, and on success it records that no
        /// identifiers were exported.
        /// </summary>
        public string Limitation;

        /// <summary>
        /// Builds the failure snapshot returned by every early exit in Collect, with only Readable
        /// and Limitation assigned.
        /// </summary>
        public static OrganisationJoinSnapshot Gap(string limitation)
        {
            return new OrganisationJoinSnapshot { Readable = false, Limitation = limitation };
        }
    }

    /// <summary>
    /// Holds no state, so every Collect call reads all three sources again.
    /// </summary>
    internal static class OrganisationJoinCollector
    {
        /// <summary>
        /// Opened read-only; only whether this key has subkeys matters, and its values are never
        /// read.
        /// </summary>
        private const string JoinInfoPath = @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo";
        private const string EnrollmentsPath = @"SOFTWARE\Microsoft\Enrollments";

        /// <summary>
        /// Reads CloudDomainJoin, Win32_ComputerSystem and the Windows Enrollments read-only. A
        /// domain flag that is missing or not a bool makes the whole snapshot a gap.
        /// </summary>
        internal static OrganisationJoinSnapshot Collect(CancellationToken token)
        {
            // Checked before any registry or WMI access, so an already cancelled token costs
            // nothing. Later checks throw instead, and the catch below returns the same gap text.
            if (token.IsCancellationRequested) return OrganisationJoinSnapshot.Gap("Organisation join collection was cancelled.");
            try
            {
                OrganisationRegistrationState cloud;
                // A missing or empty JoinInfo key means no cloud join.
                using (RegistryKey joinInfo = Registry.LocalMachine.OpenSubKey(JoinInfoPath, false))
                    cloud = joinInfo != null && joinInfo.SubKeyCount > 0 ? OrganisationRegistrationState.Registered : OrganisationRegistrationState.NotRegistered;
                // Throwing here jumps to the OperationCanceledException handler, which returns the
                // cancelled gap instead of a partial snapshot.
                token.ThrowIfCancellationRequested();
                object partOfDomain = null;
                // Only the first row is read and disposed, and the break ignores any further rows.
                // An empty result leaves partOfDomain null, which the next check turns into a gap.
                using (var searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT PartOfDomain FROM Win32_ComputerSystem"))
                using (ManagementObjectCollection rows = searcher.Get())
                    foreach (ManagementObject row in rows) { using (row) partOfDomain = row["PartOfDomain"]; break; }
                // Rejects both null and non-bool values, such as a string or an integer, so the
                // cast to bool further down cannot throw.
                if (!(partOfDomain is bool)) return OrganisationJoinSnapshot.Gap("The local domain membership was not readable.");
                token.ThrowIfCancellationRequested();
                // Starts as NotRegistered and flips on the first subkey whose ProviderID is a
                // non-blank string. Later subkeys cannot flip it back, and a missing Enrollments
                // key leaves the default.
                OrganisationRegistrationState mdm = OrganisationRegistrationState.NotRegistered;
                // Any enrollment with a provider counts; blank or non-string ProviderID values do not.
                using (RegistryKey enrollments = Registry.LocalMachine.OpenSubKey(EnrollmentsPath, false))
                    if (enrollments != null)
                        foreach (string name in enrollments.GetSubKeyNames())
                            using (RegistryKey enrollment = enrollments.OpenSubKey(name, false))
                                if (enrollment != null && !string.IsNullOrWhiteSpace(enrollment.GetValue("ProviderID", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string))
                                    mdm = OrganisationRegistrationState.Registered;
                // Reached only after all three sources were read; the domain state is derived from
                // the bool that was checked above.
                return new OrganisationJoinSnapshot
                {
                    Readable = true,
                    CloudTenant = cloud,
                    LocalDomain = (bool)partOfDomain ? OrganisationRegistrationState.Registered : OrganisationRegistrationState.NotRegistered,
                    MdmEnrollment = mdm,
                    Limitation = "Only aggregate registration states were kept; tenant, domain, account and enrollment identifiers were not exported."
                };
            }
            catch (OperationCanceledException) { return OrganisationJoinSnapshot.Gap("Organisation join collection was cancelled."); }
            catch (Exception) { return OrganisationJoinSnapshot.Gap("Organisation join evidence could not be read."); }
        }
    }
}
