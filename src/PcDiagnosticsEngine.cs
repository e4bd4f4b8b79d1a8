/*
 * Runs either the whole Windows Essential Checkup or one named check, and writes its result to
 * standard output as JSON. Main picks the path from its arguments. With none, it calls
 * EssentialCheckupRunner. With a single id, it looks the id up in the Checks table. Each entry in
 * that table calls a collector with no cancellation and passes the collected data, with the
 * timestamp, to the matching rule; system_clock calls EvaluateStrict rather than Evaluate. The
 * same table supplies the id list in the usage message, so adding an entry makes it both runnable
 * and listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Authentication;
using System.Threading;
using System.Web.Script.Serialization;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>
    /// The program: with no argument it runs the Windows Essential Checkup, with a check id that
    /// check alone, and prints the result as JSON. Nothing on the PC is changed.
    /// </summary>
    internal static class PcDiagnosticsEngine
    {
        /// <summary>
        /// Each check id, as its rule stamps it, with its collector and rule; it serves both the
        /// dispatch and the usage line.
        /// </summary>
        internal static readonly IDictionary<string, Func<DateTime, EssentialCheckResult>> Checks = new Dictionary<string, Func<DateTime, EssentialCheckResult>>(StringComparer.Ordinal)
        {
            { "account_hygiene", at => AccountHygieneRule.Evaluate(at, AccountHygieneCollector.Collect(CancellationToken.None)) },
            { "antivirus_overlap", at => AntivirusOverlapRule.Evaluate(at, AntivirusOverlapCollector.Collect(CancellationToken.None)) },
            { "app_package_integrity", at => AppPackageIntegrityRule.Evaluate(at, AppPackageIntegrityCollector.Collect(CancellationToken.None)) },
            { "backup_protection", at => BackupProtectionRule.Evaluate(at, BackupProtectionCollector.Collect(CancellationToken.None)) },
            { "battery_health", at => BatteryHealthRule.Evaluate(at, BatteryHealthCollector.Collect(CancellationToken.None)) },
            { "browser_policy", at => BrowserPolicyRule.Evaluate(at, BrowserPolicyCollector.Collect(CancellationToken.None)) },
            { "defender_exclusion", at => DefenderExclusionRule.Evaluate(at, DefenderExclusionCollector.Collect(CancellationToken.None)) },
            { "disk_encryption", at => DiskEncryptionRule.Evaluate(at, DiskEncryptionCollector.Collect(CancellationToken.None)) },
            { "drive_health", at => DriveHealthRule.Evaluate(at, DriveHealthCollector.Collect(CancellationToken.None)) },
            { "drive_maintenance", at => DriveMaintenanceRule.Evaluate(at, DriveMaintenanceCollector.Collect(CancellationToken.None)) },
            { "fast_startup", at => FastStartupRule.Evaluate(at, FastStartupCollector.Collect(CancellationToken.None)) },
            { "memory_channel", at => MemoryChannelRule.Evaluate(at, MemoryChannelCollector.Collect(CancellationToken.None)) },
            { "network_link", at => NetworkLinkRule.Evaluate(at, NetworkLinkCollector.Collect(CancellationToken.None)) },
            { "organisation_join", at => OrganisationJoinRule.Evaluate(at, OrganisationJoinCollector.Collect(CancellationToken.None)) },
            { "page_file", at => PageFileRule.Evaluate(at, PageFileCollector.Collect(CancellationToken.None)) },
            { "service_startup", at => ServiceStartupRule.Evaluate(at, ServiceStartupCollector.Collect(CancellationToken.None)) },
            { "storage_controller", at => StorageControllerRule.Evaluate(at, StorageControllerCollector.Collect(CancellationToken.None)) },
            { "storage_sense", at => StorageSenseRule.Evaluate(at, StorageSenseCollector.Collect(CancellationToken.None)) },
            { "system_clock", at => SystemClockRule.EvaluateStrict(at, SystemClockCollector.Collect(CancellationToken.None)) },
            { "system_protection", at => SystemProtectionRule.Evaluate(at, SystemProtectionCollector.Collect(CancellationToken.None)) },
            { "trim_state", at => TrimStateRule.Evaluate(at, TrimStateCollector.Collect(CancellationToken.None)) },
            { "user_profile", at => UserProfileRule.Evaluate(at, UserProfileCollector.Collect(CancellationToken.None)) }
        };

        /// <summary>
        /// Exit 0 with the JSON on standard output; an unknown id or more than one argument gives
        /// the usage line on standard error and exit 2.
        /// </summary>
        internal static int Main(string[] args)
        {
            // Declared as object so it can hold whichever result type the chosen branch returns;
            // the serializer works from the runtime type.
            object report;
            // Set by TryGetValue only when the argument matches a key.
            Func<DateTime, EssentialCheckResult> check;
            // The current UTC time is read once here and handed to the runner or check as its
            // evaluation time.
            if (args.Length == 0) report = EssentialCheckupRunner.Run(DateTime.UtcNow);
            else if (args.Length == 1 && Checks.TryGetValue(args[0], out check)) report = check(DateTime.UtcNow);
            else
            {
                // Reached for two or more arguments, or for one that matches no key exactly; the
                // table compares ordinally, so a differently cased id such as "Account_Hygiene"
                // lands here.
                Console.Error.WriteLine("usage: Lordalix.PcDiagnostics.Engine.exe [" + string.Join(" | ", Checks.Keys) + "]");
                // Returns before anything is written to standard output, so a caller reading
                // stdout sees nothing on a usage error.
                return 2;
            }
            // JavaScriptSerializer writes enum values as their underlying integers, so any enum in
            // the report appears in the JSON as a number, not a name.
            Console.Out.WriteLine(new JavaScriptSerializer().Serialize(report));
            // An exception from a collector, rule or the serializer is not caught in Main, so this
            // exit code is returned only after the JSON line has been written.
            return 0;
        }
    }

    /// <summary>
    /// Unknown is declared first, so it has value 0 and is what a field of this type holds until
    /// assigned.
    /// </summary>
    internal enum DefenderProviderKind
    {
        Unknown,
        MicrosoftDefender,
        ThirdParty,
        NoActiveProvider
    }

    /// <summary>
    /// No Unknown member here: Path is value 0 and is therefore the default.
    /// </summary>
    internal enum DefenderExclusionKind
    {
        Path,
        Process,
        Extension
    }

    /// <summary>
    /// LocalConfiguration is value 0 and therefore the default.
    /// </summary>
    internal enum DefenderExclusionSource
    {
        LocalConfiguration,
        Policy
    }

    /// <summary>
    /// Members are numbered 0, 1, 2 in declared order; inserting or reordering them changes the
    /// numbers seen in JSON output.
    /// </summary>
    internal enum AntivirusRealtimeState
    {
        Unknown,
        Enabled,
        Disabled
    }

    /// <summary>
    /// Unknown is value 0 and therefore the default.
    /// </summary>
    internal enum OrganisationRegistrationState
    {
        Unknown,
        NotRegistered,
        Registered
    }

    /// <summary>
    /// Five states numbered 0 to 4; NoConfirmedBackupFailingDrive is a separate value from
    /// NoConfirmedBackup, not a flag added to it.
    /// </summary>
    internal enum BackupProtectionState
    {
        Unknown,
        RecentBackup,
        DisconnectedBackup,
        NoConfirmedBackup,
        NoConfirmedBackupFailingDrive
    }

    /// <summary>
    /// Unknown is value 0 and Disconnected is value 4.
    /// </summary>
    internal enum BackupActivityState
    {
        Unknown,
        NotConfigured,
        Recent,
        NotRecent,
        Disconnected
    }

    internal enum CloudCopyState
    {
        Unknown,
        NotConfigured,
        Configured
    }

    /// <summary>
    /// Unknown is value 0 and therefore the default.
    /// </summary>
    internal enum UserProfileState
    {
        Unknown,
        Normal,
        Temporary,
        LoadFailed
    }

    /// <summary>
    /// Custom is last, at value 5.
    /// </summary>
    internal enum PowerPlanKind
    {
        Unknown,
        Balanced,
        HighPerformance,
        PowerSaver,
        UltimatePerformance,
        Custom
    }

    /// <summary>
    /// Unknown is value 0 and therefore the default.
    /// </summary>
    internal enum StorageStackClass
    {
        Unknown,
        Nvme,
        Ahci,
        VendorRaidOrVmd
    }

    /// <summary>
    /// Unknown is value 0 and therefore the default.
    /// </summary>
    internal enum StorageControllerState
    {
        Unknown,
        StandardStack,
        VendorStack,
        MissingDriver
    }

    /// <summary>
    /// Same numbering as AntivirusRealtimeState, but it is a distinct type, so values do not
    /// convert between the two without a cast.
    /// </summary>
    internal enum TrimSettingState
    {
        Unknown,
        Enabled,
        Disabled
    }

    /// <summary>
    /// Unknown is value 0 and therefore the default.
    /// </summary>
    internal enum WinHttpProxyState
    {
        Unknown,
        Direct,
        Proxy
    }
}
