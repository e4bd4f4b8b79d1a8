using System.IO;
using System.Management;
using System.Security.Authentication;
using System.Web.Script.Serialization;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>
    /// Category of antivirus provider found on the machine; Unknown is the first member, so a
    /// default-initialised value reads as Unknown rather than as any detected provider.
    /// </summary>
    internal enum DefenderProviderKind
    {
        Unknown,
        MicrosoftDefender,
        ThirdParty,
        NoActiveProvider
    }

    internal enum DefenderExclusionKind
    {
        Path,
        Process,
        Extension
    }

    /// <summary>
    /// Tells whether an exclusion comes from local configuration or from policy.
    /// </summary>
    internal enum DefenderExclusionSource
    {
        LocalConfiguration,
        Policy
    }

    internal enum AntivirusRealtimeState
    {
        Unknown,
        Enabled,
        Disabled
    }

    internal enum OrganisationRegistrationState
    {
        Unknown,
        NotRegistered,
        Registered
    }

    /// <summary>
    /// Backup verdict, distinct from BackupActivityState; NoConfirmedBackupFailingDrive marks the
    /// worse case where no backup is confirmed and a drive is failing.
    /// </summary>
    internal enum BackupProtectionState
    {
        Unknown,
        RecentBackup,
        DisconnectedBackup,
        NoConfirmedBackup,
        NoConfirmedBackupFailingDrive
    }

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

    internal enum UserProfileState
    {
        Unknown,
        Normal,
        Temporary,
        LoadFailed
    }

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
    /// Storage driver family, separate from StorageControllerState, which judges whether the stack
    /// is standard, vendor-supplied or missing a driver.
    /// </summary>
    internal enum StorageStackClass
    {
        Unknown,
        Nvme,
        Ahci,
        VendorRaidOrVmd
    }

    internal enum StorageControllerState
    {
        Unknown,
        StandardStack,
        VendorStack,
        MissingDriver
    }

    internal enum TrimSettingState
    {
        Unknown,
        Enabled,
        Disabled
    }

    internal enum WinHttpProxyState
    {
        Unknown,
        Direct,
        Proxy
    }
}
