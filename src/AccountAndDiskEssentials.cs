/*
 * Reads two Windows security signals without changing anything and turns each into one
 * EssentialCheckResult with Portuguese text. For accounts, AccountHygieneCollector reads two HKLM
 * registry values and counts local accounts through WMI. It passes the raw registry values through
 * FromValues, so callers that already hold values get the same parsing rules, and
 * AccountHygieneRule grades the resulting snapshot. For disks, DiskEncryptionCollector finds the
 * Win32_EncryptableVolume whose drive letter matches the SystemDrive environment variable, and
 * DiskEncryptionRule grades its VolumeStatus and ProtectionStatus. Both collectors catch failures
 * and cancellation and return an unreadable snapshot with a Limitation text, which the rules
 * report as could_not_check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading;
using Microsoft.Win32;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>
    /// Nullable members mean "not observed". When Readable is false the rule ignores every other
    /// field. The three counts can also be null while Readable is true, which happens when the WMI
    /// account query failed but the registry values were read.
    /// </summary>
    internal sealed class AccountHygieneSnapshot
    {
        public bool Readable { get; set; }
        public bool? AutoAdminLogon { get; set; }
        public bool? PasswordlessConfigured { get; set; }
        public int? AccountCount { get; set; }
        public int? DisabledAccountCount { get; set; }
        public int? PasswordNotRequiredCount { get; set; }
        public string Limitation { get; set; }
        /// <summary>
        /// Leaves every nullable field null, so only Readable and Limitation carry information.
        /// </summary>
        public static AccountHygieneSnapshot Unreadable(string limitation)
        {
            return new AccountHygieneSnapshot { Readable = false, Limitation = limitation };
        }
    }

    internal static class AccountHygieneCollector
    {
        private const string WinlogonPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private const string PasswordlessPath = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\Passwordless\Device";
        /// <summary>
        /// Reads the registry first, then WMI. A registry failure or an unparsable value ends the
        /// method with an unreadable snapshot. A WMI failure only clears the counts and keeps the
        /// registry findings, so the rule can still judge auto sign-in. Cancellation at any point
        /// becomes an unreadable snapshot instead of an exception.
        /// </summary>
        internal static AccountHygieneSnapshot Collect(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return AccountHygieneSnapshot.Unreadable("Account hygiene collection was cancelled.");
            try
            {
                object auto; object passwordless;
                // Both keys are opened read-only. A missing key gives a null handle, and the value
                // is then treated as absent, which FromValues does not count as unreadable.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(WinlogonPath, false))
                using (RegistryKey pl = Registry.LocalMachine.OpenSubKey(PasswordlessPath, false))
                {
                    // The values are taken raw so that their type can be checked in FromValues;
                    // AutoAdminLogon is usually a string, "0" or "1".
                    auto = key == null ? null : key.GetValue("AutoAdminLogon", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    passwordless = pl == null ? null : pl.GetValue("DevicePasswordLessBuildVersion", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                }
                // readable is passed as true and the counts as null; the counts are filled in
                // below on the returned object.
                AccountHygieneSnapshot snapshot = FromValues(auto, passwordless, true, null, null, null);
                if (!snapshot.Readable) return snapshot;
                // Checked between the registry read and the WMI query, so a cancellation requested
                // in between skips the query; the throw lands in the outer handler.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Only the two flags are selected, so no account names are read; the
                    // LocalAccount filter leaves out non-local accounts.
                    using (var search = new ManagementObjectSearcher("SELECT Disabled, PasswordRequired FROM Win32_UserAccount WHERE LocalAccount = 'True'"))
                    using (ManagementObjectCollection users = search.Get())
                    {
                        // Zeroed before enumerating so an empty result reports 0 accounts, which
                        // differs from null, meaning the query failed.
                        snapshot.AccountCount = 0; snapshot.DisabledAccountCount = 0; snapshot.PasswordNotRequiredCount = 0;
                        foreach (ManagementObject user in users)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            snapshot.AccountCount = snapshot.AccountCount + 1;
                            // A property that is not a bool counts as neither case; e.g. a null
                            // Disabled leaves DisabledAccountCount unchanged while AccountCount
                            // still rises.
                            if (user["Disabled"] is bool && (bool)user["Disabled"]) snapshot.DisabledAccountCount = snapshot.DisabledAccountCount + 1;
                            if (user["PasswordRequired"] is bool && !(bool)user["PasswordRequired"]) snapshot.PasswordNotRequiredCount = snapshot.PasswordNotRequiredCount + 1;
                            user.Dispose();
                        }
                    }
                }
                catch (OperationCanceledException) { throw; } catch (Exception) { snapshot.AccountCount = null; snapshot.DisabledAccountCount = null; snapshot.PasswordNotRequiredCount = null; }
                return snapshot;
            }
            catch (OperationCanceledException) { return AccountHygieneSnapshot.Unreadable("Account hygiene collection was cancelled."); }
            catch (Exception) { return AccountHygieneSnapshot.Unreadable("Account hygiene evidence could not be read."); }
        }

        /// <summary>
        /// A null raw value means absent, not broken: a null AutoAdminLogon becomes false and a
        /// null passwordless build stays null. A non-null value that fails to parse makes the whole
        /// snapshot unreadable, whatever the other value was.
        /// </summary>
        internal static AccountHygieneSnapshot FromValues(object autoAdminLogon, object passwordlessBuild, bool readable,
            int? accountCount, int? disabledAccountCount, int? passwordNotRequiredCount)
        {
            if (!readable) return AccountHygieneSnapshot.Unreadable("Account hygiene evidence was unavailable.");
            bool? auto = ReadFlag(autoAdminLogon);
            bool? passwordless = ReadPasswordless(passwordlessBuild);
            // The raw value is non-null but the parse failed, e.g. the string "yes", or the DWORD 2
            // for AutoAdminLogon.
            if ((autoAdminLogon != null && !auto.HasValue) || (passwordlessBuild != null && !passwordless.HasValue))
            {
                return AccountHygieneSnapshot.Unreadable("One or more account-hygiene Registry values were not readable DWORDs.");
            }
            // For example, no AutoAdminLogon value reads as not enabled. PasswordlessConfigured
            // keeps its null, so the rule omits its evidence row.
            return new AccountHygieneSnapshot { Readable = true, AutoAdminLogon = auto ?? false, PasswordlessConfigured = passwordless, AccountCount = accountCount, DisabledAccountCount = disabledAccountCount, PasswordNotRequiredCount = passwordNotRequiredCount };
        }

        private static bool? ReadFlag(object raw)
        {
            if (raw == null) return null;
            int value;
            // Only 0 and 1 are accepted as a flag, as a DWORD or as the usual string; any other
            // value gives null, which the caller treats as unreadable.
            if (raw is string) return (string)raw == "1" ? true : (string)raw == "0" ? false : (bool?)null;
            return WindowsEssentialEvidence.TryRegistryDword(raw, out value) && (value == 0 || value == 1) ? value == 1 : (bool?)null;
        }

        /// <summary>
        /// Any positive DWORD counts as configured, and 0 or a negative value as not configured.
        /// Anything TryRegistryDword cannot convert gives null, which FromValues treats as
        /// unreadable when the raw value was present.
        /// </summary>
        private static bool? ReadPasswordless(object raw)
        {
            if (raw == null) return null;
            int value;
            return WindowsEssentialEvidence.TryRegistryDword(raw, out value) ? value > 0 : (bool?)null;
        }
    }

    internal static class AccountHygieneRule
    {
        /// <summary>
        /// Only auto sign-in decides the outcome: true gives attention with medium severity, and
        /// any other value on a readable snapshot gives healthy. The disabled, passwordless and
        /// PasswordRequired=false rows are evidence only. The time is written in round-trip "o"
        /// format after ToUniversalTime, which treats an Unspecified-kind value as local.
        /// </summary>
        internal static EssentialCheckResult Evaluate(DateTime observedAtUtc, AccountHygieneSnapshot snapshot)
        {
            string timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            // A null snapshot is handled here too, with its own limitation text, so callers may
            // pass the collector's result without checking it.
            if (snapshot == null || !snapshot.Readable)
            {
                return Result(timestamp, "could_not_check", "information", "unknown",
                    "A higiene das contas não pôde ser verificada",
                    "A evidência local ficou incompleta; não foram assumidas credenciais ou contas.",
                    snapshot == null ? "Não foi devolvida nenhuma observação." : snapshot.Limitation,
                    "Nenhuma alteração é recomendada com evidência incompleta.",
                    new List<EssentialEvidence> { new EssentialEvidence { label = "Disponibilidade da evidência", value = "Unknown", source = "Read-only local account policy" } });
            }
            List<EssentialEvidence> evidence = new List<EssentialEvidence>();
            // A null AutoAdminLogon and a false one both show Not enabled.
            evidence.Add(new EssentialEvidence { label = "Auto sign-in", value = snapshot.AutoAdminLogon == true ? "Enabled" : "Not enabled", source = "Read-only Winlogon policy" });
            // The account-count row is always present and shows Unknown when WMI failed. The other
            // count rows below are dropped entirely when null.
            evidence.Add(new EssentialEvidence { label = "Contas locais", value = snapshot.AccountCount == null ? "Unknown" : snapshot.AccountCount.Value.ToString(CultureInfo.InvariantCulture), source = "Read-only Win32_UserAccount aggregate" });
            if (snapshot.DisabledAccountCount != null) evidence.Add(new EssentialEvidence { label = "Contas desactivadas", value = snapshot.DisabledAccountCount.Value.ToString(CultureInfo.InvariantCulture), source = "Read-only Win32_UserAccount aggregate" });
            if (snapshot.PasswordNotRequiredCount != null) evidence.Add(new EssentialEvidence { label = "PasswordRequired=false", value = snapshot.PasswordNotRequiredCount.Value.ToString(CultureInfo.InvariantCulture), source = "Read-only Win32_UserAccount aggregate" });
            if (snapshot.PasswordlessConfigured != null) evidence.Add(new EssentialEvidence { label = "Passwordless sign-in", value = snapshot.PasswordlessConfigured.Value ? "Configured" : "Not configured", source = "Read-only Windows policy" });
            if (snapshot.AutoAdminLogon == true)
            {
                return Result(timestamp, "attention", "medium", "confirmed", "O início de sessão automático está activo",
                    "O Windows reporta uma configuração de início de sessão automático; nenhum nome de conta foi recolhido.",
                    "Esta leitura não expõe nem valida credenciais e não altera a política.",
                    "Revê a política de início de sessão automático e remove-a apenas se não for intencional.", evidence);
            }
            return Result(timestamp, "healthy", "healthy", "confirmed",
                "As definições observáveis das contas estão legíveis",
                "Foram lidos apenas estados agregados; passwordless e PasswordRequired=false são informativos.",
                "A leitura não prova a força das palavras-passe nem cobre credenciais externas ou políticas de domínio futuras.",
                "Nenhuma alteração é recomendada por esta verificação.", evidence);
        }

        /// <summary>
        /// Fixes id and area, so every account outcome shares one identity and only the text
        /// varies.
        /// </summary>
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence,
            string title, string summary, string limitation, string action, List<EssentialEvidence> evidence)
        {
            return new EssentialCheckResult { id = "account_hygiene", area = "accounts", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = timestamp, evidence = evidence };
        }
    }

    /// <summary>
    /// Readable and Supported are separate flags. UnreadableForDrive sets Supported true with
    /// Readable false, while Unreadable and the incomplete FromValues case set both false. The rule
    /// grades the volume only when both are true. VolumeStatus and ProtectionStatus hold the raw
    /// WMI integers.
    /// </summary>
    internal sealed class DiskEncryptionSnapshot
    {
        public bool Readable { get; set; }
        public bool Supported { get; set; }
        public string SystemDrive { get; set; }
        public int? VolumeStatus { get; set; }
        public int? ProtectionStatus { get; set; }
        public bool? RecoveryEvidenceAvailable { get; set; }
        public string Limitation { get; set; }
        public static DiskEncryptionSnapshot Unreadable(string limitation)
        {
            // Also sets Supported to false and leaves SystemDrive null, which is how these
            // snapshots differ from UnreadableForDrive ones.
            return new DiskEncryptionSnapshot { Readable = false, Supported = false, Limitation = limitation };
        }
    }

    internal static class DiskEncryptionCollector
    {
        private const string NamespacePath = @"root\CIMV2\Security\MicrosoftVolumeEncryption";
        /// <summary>
        /// Looks only at the system drive: each other volume is disposed and skipped. The first
        /// matching volume ends the method either way. RecoveryEvidenceAvailable is not read here
        /// and stays null.
        /// </summary>
        internal static DiskEncryptionSnapshot Collect(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return DiskEncryptionSnapshot.Unreadable("Disk-encryption collection was cancelled.");
            try
            {
                // Normalised to exactly one trailing backslash for comparison; e.g. "C:" and "C:\"
                // both become "C:\". If the variable is unset, "C:" is assumed.
                string drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").Trim().TrimEnd('\\') + "\\";
                using (var search = new ManagementObjectSearcher(NamespacePath, "SELECT DriveLetter, VolumeStatus, ProtectionStatus FROM Win32_EncryptableVolume"))
                using (ManagementObjectCollection volumes = search.Get())
                {
                    foreach (ManagementObject volume in volumes)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string driveLetter = Convert.ToString(volume["DriveLetter"], CultureInfo.InvariantCulture);
                        // The volume's letter is normalised the same way. A volume without a
                        // letter becomes a lone backslash, which does not match a drive such as
                        // "C:\".
                        if (!string.Equals((driveLetter ?? "").Trim().TrimEnd('\\') + "\\", drive, StringComparison.OrdinalIgnoreCase)) { volume.Dispose(); continue; }
                        int? status = ToNullableInt(volume["VolumeStatus"]);
                        int? protection = ToNullableInt(volume["ProtectionStatus"]);
                        volume.Dispose();
                        // If either status is missing or cannot be converted, the result is
                        // unreadable rather than a guessed default.
                        if (!status.HasValue || !protection.HasValue) return UnreadableForDrive(drive, "The system-volume encryption state was incomplete.");
                        // The read-only volume object does not identify recovery key
                        // protectors. Keep that unavailable instead of guessing.
                        return new DiskEncryptionSnapshot { Readable = true, Supported = true, SystemDrive = drive, VolumeStatus = status, ProtectionStatus = protection, RecoveryEvidenceAvailable = null, Limitation = "Recovery protector identifiers and key material were not read." };
                    }
                }
                // Reached when the query returns no volumes or none matches the system drive.
                return UnreadableForDrive(drive, "The system-volume encryption namespace did not return a matching volume.");
            }
            catch (OperationCanceledException) { return DiskEncryptionSnapshot.Unreadable("Disk-encryption collection was cancelled."); }
            catch (Exception) { return DiskEncryptionSnapshot.Unreadable("The system-volume encryption state could not be read."); }
        }
        /// <summary>
        /// A blank drive or readable false gives a fully unreadable snapshot. An unsupported volume
        /// or a missing status keeps the supplied values but sets both flags false, so the rule
        /// still reports could_not_check.
        /// </summary>
        internal static DiskEncryptionSnapshot FromValues(string systemDrive, bool readable, bool supported,
            int? volumeStatus, int? protectionStatus, bool? recoveryEvidenceAvailable)
        {
            if (!readable || string.IsNullOrWhiteSpace(systemDrive)) return DiskEncryptionSnapshot.Unreadable("Disk-encryption evidence was unavailable.");
            if (!supported || !volumeStatus.HasValue || !protectionStatus.HasValue)
            {
                return new DiskEncryptionSnapshot { Readable = false, Supported = false, SystemDrive = systemDrive, VolumeStatus = volumeStatus, ProtectionStatus = protectionStatus, RecoveryEvidenceAvailable = recoveryEvidenceAvailable, Limitation = "This Windows edition or volume did not expose a complete encryption state." };
            }
            return new DiskEncryptionSnapshot { Readable = true, Supported = true, SystemDrive = systemDrive, VolumeStatus = volumeStatus, ProtectionStatus = protectionStatus, RecoveryEvidenceAvailable = recoveryEvidenceAvailable, Limitation = "Recovery protector identifiers and key material were not read." };
        }
        /// <summary>
        /// Keeps the drive and marks the platform as supported, for cases where the query worked
        /// but gave no usable system-volume state.
        /// </summary>
        private static DiskEncryptionSnapshot UnreadableForDrive(string drive, string limitation)
        {
            return new DiskEncryptionSnapshot { Readable = false, Supported = true, SystemDrive = drive, Limitation = limitation };
        }
        /// <summary>
        /// When Convert.ToInt32 fails, for example on a non-numeric string or a value above
        /// Int32.MaxValue, this returns null instead of throwing.
        /// </summary>
        private static int? ToNullableInt(object raw)
        {
            if (raw == null) return null;
            try { return Convert.ToInt32(raw, CultureInfo.InvariantCulture); }
            catch (Exception) { return null; }
        }
    }

    internal static class DiskEncryptionRule
    {
        /// <summary>
        /// Order matters: VolumeStatus 0 is checked before ProtectionStatus. A volume with status 0
        /// and protection 0 is therefore reported as decrypted at high severity, not as suspended
        /// protection. Any other VolumeStatus with protection 0 gives medium attention; otherwise
        /// the result is healthy.
        /// </summary>
        internal static EssentialCheckResult Evaluate(DateTime observedAtUtc, DiskEncryptionSnapshot snapshot)
        {
            string timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            if (snapshot == null || !snapshot.Readable || !snapshot.Supported)
            {
                return Result(timestamp, "could_not_check", "information", "unknown",
                    "A encriptação do disco não pôde ser verificada",
                    "O estado do volume do sistema ficou desconhecido; não foi assumida proteção nem ausência dela.",
                    snapshot == null ? "Não foi devolvida nenhuma observação." : snapshot.Limitation,
                    "Nenhuma alteração é recomendada com evidência incompleta.",
                    new List<EssentialEvidence> { new EssentialEvidence { label = "Disponibilidade da evidência", value = "Unknown", source = "Read-only Win32_EncryptableVolume system-volume state" } });
            }
            List<EssentialEvidence> evidence = new List<EssentialEvidence> {
                new EssentialEvidence { label = "Volume do sistema", value = "Present", source = "Read-only Win32_EncryptableVolume aggregate" },
                new EssentialEvidence { label = "Estado da encriptação", value = VolumeStatusLabel(snapshot.VolumeStatus), source = "Read-only system-volume state" },
                new EssentialEvidence { label = "Protecção", value = ProtectionStatusLabel(snapshot.ProtectionStatus), source = "Read-only system-volume state" }
            };
            if (snapshot.VolumeStatus == 0)
            {
                return Result(timestamp, "attention", "high", "confirmed",
                    "O volume do sistema está desencriptado", "O Windows reporta que o volume correspondente ao sistema não está totalmente encriptado.",
                    "Nenhuma alteração foi feita; este resultado não identifica recovery keys nem material de protecção.",
                    "Revê a encriptação do volume no Windows antes de alterar qualquer configuração.", evidence);
            }
            if (snapshot.ProtectionStatus == 0)
            {
                return Result(timestamp, "attention", "medium", "confirmed",
                    "A protecção do volume está suspensa ou desligada", "O volume tem estado de encriptação, mas a protecção reportada não está activa.",
                    "A leitura não determina a causa nem a disponibilidade de uma cópia de recuperação.",
                    "Revê o estado do BitLocker no Windows; nenhuma alteração foi feita automaticamente.", evidence);
            }
            return Result(timestamp, "healthy", "healthy", "confirmed",
                "O volume do sistema reporta protecção activa", "O estado local indica um volume encriptado com protecção activa.",
                "Não foram lidos protectors, recovery keys ou material de identidade; a recuperação deve ser confirmada separadamente.",
                "Nenhuma alteração é recomendada por esta verificação.", evidence);
        }
        private static string VolumeStatusLabel(int? status)
        {
            if (!status.HasValue) return "Unknown";
            // Values not listed, such as 2 or 3, fall through to Transitioning.
            switch (status.Value) { case 0: return "Fully decrypted"; case 1: return "Fully encrypted"; case 4: return "Encryption paused"; case 5: return "Decryption paused"; default: return "Transitioning"; }
        }
        private static string ProtectionStatusLabel(int? status)
        {
            if (!status.HasValue) return "Unknown";
            // Only 1 and 0 are named; any other integer shows Unknown.
            return status.Value == 1 ? "On" : (status.Value == 0 ? "Off" : "Unknown");
        }
        /// <summary>
        /// Fixes id disk_encryption and area security for every disk outcome.
        /// </summary>
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence,
            string title, string summary, string limitation, string action, List<EssentialEvidence> evidence)
        {
            return new EssentialCheckResult { id = "disk_encryption", area = "security", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = timestamp, evidence = evidence };
        }
    }
}
