/*
 * xUnit tests for the storage checks: drive health, drive maintenance, TRIM state, storage
 * controller, Storage Sense and backup protection. Checks backed by the registry and WMI are run
 * by id after staging data through the Machine helpers. Checks that depend on a scheduled task or
 * activity history use snapshots built with the collectors' FromValues helpers, which are passed
 * to the rule's Evaluate. The theories pin the boundary cases where a rule must answer
 * could_not_check instead of guessing.
 */
using System;
using Lordalix.PcDiagnostics.Engine;
using Microsoft.Win32;
using Xunit;

namespace Lordalix.PcDiagnostics.Engine.Tests
{
    public class StorageCheckTests : Machine
    {
        private const string FileSystem = @"SYSTEM\CurrentControlSet\Control\FileSystem";
        private const string StoragePolicy = @"SOFTWARE\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy";

        /// <summary>
        /// Wraps the given MSFT_PhysicalDisk rows in the Storage-namespace document that Wmi
        /// expects.
        /// </summary>
        private static void Disks(string disks) { Wmi(@"{'root\\Microsoft\\Windows\\Storage':{'MSFT_PhysicalDisk':[" + disks + "]}}"); }

        [Fact]
        public void DriveHealthLetsTheWorstDiskDecide()
        {
            // Three disks with different HealthStatus values; the worst one alone sets high
            // severity.
            Disks("{'HealthStatus':0},{'HealthStatus':1},{'HealthStatus':2}");
            EssentialCheckResult result = Run("drive_health");
            Assert.Equal(("attention", "high"), Verdict(result));
        }

        [Theory]
        [InlineData("{'HealthStatus':0},{'HealthStatus':1}", "attention", "medium")]
        [InlineData("{'HealthStatus':0},{'HealthStatus':5}", "could_not_check", "information")]
        [InlineData("", "could_not_check", "information")]
        public void DriveHealthWarningUnknownAndEmptyInventories(string disks, string outcome, string severity)
        {
            // An unrecognised HealthStatus of 5, or an empty disk list, gives could_not_check
            // rather than healthy.
            Disks(disks);
            EssentialCheckResult result = Run("drive_health");
            Assert.Equal((outcome, severity), Verdict(result));
        }

        [Fact]
        public void DriveMaintenanceJudgesTheScheduledTask()
        {
            // Collect with a default token is asserted to be unreadable here, so the rule is
            // driven through FromValues instead.
            Assert.False(DriveMaintenanceCollector.Collect(default).Readable);
            // Arguments follow the theory below: readable, task state, last result and whether
            // history exists, followed by three further values that stay fixed.
            Assert.Equal("healthy", DriveMaintenanceRule.Evaluate(DateTime.UtcNow, DriveMaintenanceCollector.FromValues(true, 3, 0, true, 1, 1, 0)).outcome);
        }

        [Theory]
        [InlineData(1, 0, false, "attention", "medium")]
        [InlineData(0, 0, true, "could_not_check", "information")]
        [InlineData(3, 0, false, "could_not_check", "information")]
        [InlineData(3, unchecked((int)0x80070005), true, "attention", "medium")]
        [InlineData(3, 0x41303, true, "healthy", "healthy")]
        [InlineData(3, 5, true, "could_not_check", "information")]
        public void DriveMaintenanceStatesHistoryAndResultCodes(int state, int lastResult, bool history, string outcome, string severity)
        {
            // State 1 without history is medium attention, and state 0, or state 3 without
            // history, is could_not_check. With state 3 and history, the two listed result codes
            // give medium attention and healthy respectively, while code 5 gives could_not_check.
            EssentialCheckResult result = DriveMaintenanceRule.Evaluate(DateTime.UtcNow, DriveMaintenanceCollector.FromValues(true, state, lastResult, history, 1, 0, 0));
            Assert.Equal((outcome, severity), Verdict(result));
        }

        [Fact]
        public void TrimStateFlagsTrimOffWithAnSsd()
        {
            // NtfsDisableDeleteNotify 1 together with one disk of each listed media type gives
            // medium attention, and the TRIM NTFS row reads Disabled.
            Set(Registry.LocalMachine, FileSystem, "NtfsDisableDeleteNotify", 1);
            Disks("{'MediaType':4},{'MediaType':3}");
            EssentialCheckResult result = Run("trim_state");
            Assert.Equal(("attention", "medium"), Verdict(result));
            Assert.Equal("Disabled", Value(result, "TRIM NTFS"));
        }

        [Fact]
        public void TrimStatePrefersTheNtfsValueAndNeedsKnownMediaAndValues()
        {
            // DisableDeleteNotify says 1 but NtfsDisableDeleteNotify says 0; the NTFS value wins,
            // so the check is healthy.
            Set(Registry.LocalMachine, FileSystem, "DisableDeleteNotify", 1);
            Set(Registry.LocalMachine, FileSystem, "NtfsDisableDeleteNotify", 0);
            Disks("{'MediaType':4}");
            Assert.Equal("healthy", Run("trim_state").outcome);
            // MediaType 3 alone gives the no-confirmed-SSD title, and adding a MediaType 0 disk
            // switches it to the cannot-confirm title.
            Disks("{'MediaType':3}");
            Assert.Equal("Não existe um SSD confirmado neste inventário", Run("trim_state").title);
            Disks("{'MediaType':0},{'MediaType':3}");
            Assert.Equal("Não foi possível confirmar se existe um SSD", Run("trim_state").title);
            // RefsDisableDeleteNotify 2 is not an accepted value and produces the unexpected-value
            // limitation. Deleting the whole key afterwards gives could_not_check.
            Set(Registry.LocalMachine, FileSystem, "RefsDisableDeleteNotify", 2);
            Assert.Equal("A TRIM setting had an unexpected Registry type or value.", Run("trim_state").limitation);
            Registry.LocalMachine.DeleteSubKeyTree(FileSystem);
            Assert.Equal("could_not_check", Run("trim_state").outcome);
        }

        /// <summary>
        /// Stages one controller, its PnP entity and its signed driver with IDs that differ only in
        /// case, so the pairing must ignore case. The optional fragments add extra PnP entities or
        /// extra controllers.
        /// </summary>
        private static void Controllers(string service, string pnpExtra = "", string controllerExtra = "")
        {
            Wmi(@"{'root\\cimv2':{'Win32_SCSIController':[{'PNPDeviceID':'PCI\\VEN_8086&DEV_467F\\3&1'}" + controllerExtra + @"],
                'Win32_PnPEntity':[{'PNPDeviceID':'pci\\ven_8086&dev_467f\\3&1','Service':'" + service + "','PNPClass':'SCSIAdapter','ConfigManagerErrorCode':0}" + pnpExtra + @"],
                'Win32_PnPSignedDriver':[{'DeviceID':'PCI\\VEN_8086&DEV_467F\\3&1','DeviceClass':'SCSIADAPTER'}]}}");
        }

        [Fact]
        public void StorageControllerTakesAVendorStackAsInformation()
        {
            // A vendor storage service on the controller is reported as VendorStack, with a
            // healthy outcome at information severity.
            Controllers("iaStorVD");
            EssentialCheckResult result = Run("storage_controller");
            Assert.Equal(("healthy", "information"), Verdict(result));
            Assert.Equal("VendorStack", Value(result, "Estado do controlador"));
        }

        [Fact]
        public void StorageControllerMissingDriverAndAmbiguousPairings()
        {
            // An extra storage device with problem code 28 makes the controller state
            // MissingDriver.
            Controllers("stornvme", @",{'PNPDeviceID':'SCSI\\DISK\\1','PNPClass':'Storage','ConfigManagerErrorCode':28}");
            EssentialCheckResult missing = Run("storage_controller");
            Assert.Equal(("attention", "MissingDriver"), (missing.outcome, Value(missing, "Estado do controlador")));
            // A second entity with the same device ID but another service makes the pairing
            // ambiguous. A second controller with no matching entity is refused as well.
            Controllers("stornvme", @",{'PNPDeviceID':'PCI\\VEN_8086&DEV_467F\\3&1','Service':'storahci','PNPClass':'HDC','ConfigManagerErrorCode':0}");
            Assert.Equal("could_not_check", Run("storage_controller").outcome);
            Controllers("stornvme", "", @",{'PNPDeviceID':'PCI\\VEN_1022&DEV_7901\\3&2'}");
            Assert.Equal("could_not_check", Run("storage_controller").outcome);
        }

        [Fact]
        public void StorageSenseReportsADownloadsDeadline()
        {
            // Value 01 is the master switch and 512 the Downloads age, as the limitation text in
            // the next test confirms. With 512 set to 30, the check reports a 30-day age.
            Set(Registry.CurrentUser, StoragePolicy, "01", 1);
            Set(Registry.CurrentUser, StoragePolicy, "32", 1);
            Set(Registry.CurrentUser, StoragePolicy, "512", 30);
            EssentialCheckResult result = Run("storage_sense");
            Assert.Equal("Storage Sense está configurado para limpeza automática", result.title);
            Assert.Equal("30 days", Value(result, "Downloads age"));
        }

        [Fact]
        public void StorageSenseListsEveryInvalidValue()
        {
            // Both invalid values are reported, joined into one limitation in this order, instead
            // of stopping at the first.
            Set(Registry.CurrentUser, StoragePolicy, "01", 2);
            Set(Registry.CurrentUser, StoragePolicy, "512", -1);
            EssentialCheckResult result = Run("storage_sense");
            Assert.Equal("could_not_check", result.outcome);
            Assert.Equal("Storage Sense master switch was not a recognised DWORD. Downloads cleanup age was not a readable non-negative DWORD.", result.limitation);
        }

        [Fact]
        public void BackupProtectionConfirmsRecentActivity()
        {
            // Collect with a default token reports incomplete task or activity metadata.
            Assert.Equal("Windows Backup task or activity metadata was incomplete.", BackupProtectionCollector.Collect(default).Limitation);
            // One activity source is not recent and the other is recent, with the cloud copy
            // configured; a single recent source is enough for RecentBackup.
            BackupProtectionSnapshot snapshot = BackupProtectionCollector.FromValues(true, BackupActivityState.NotRecent, BackupActivityState.Recent, CloudCopyState.Configured, 2, 1, 1);
            EssentialCheckResult result = BackupProtectionRule.Evaluate(DateTime.UtcNow, snapshot);
            Assert.Equal(("healthy", "RecentBackup"), (result.outcome, Value(result, "Estado da protecção")));
        }

        [Theory]
        [InlineData("Disconnected", 1, "Uma cópia de segurança configurada está desligada")]
        [InlineData("NotConfigured", 1, "Há um disco em falha sem cópia recente confirmada")]
        [InlineData("NotRecent", 0, "Não foi confirmada uma cópia de segurança recente")]
        public void BackupProtectionWithoutRecentActivity(string fileHistory, int failingDrives, string title)
        {
            // The first activity comes from the theory, the second is NotConfigured, and the last
            // argument is the failing-drive count. Each case must give high-severity attention
            // with its own title.
            EssentialCheckResult result = BackupProtectionRule.Evaluate(DateTime.UtcNow, BackupProtectionCollector.FromValues(true, (BackupActivityState)Enum.Parse(typeof(BackupActivityState), fileHistory), BackupActivityState.NotConfigured, CloudCopyState.Configured, 3, 0, failingDrives));
            Assert.Equal(("attention", "high", title), (result.outcome, result.severity, result.title));
        }

        [Fact]
        public void BackupProtectionRefusesInconsistentCloudEvidenceAndBoundsTheRecentWindow()
        {
            // This combination of activity and cloud-copy values is inconsistent, so FromValues
            // returns an unreadable snapshot.
            Assert.False(BackupProtectionCollector.FromValues(true, BackupActivityState.Recent, BackupActivityState.NotConfigured, CloudCopyState.NotConfigured, 1, 0, 0).Readable);
            DateTime now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
            // IsRecent accepts times from 31 days before now up to 1 day after it, inclusive at
            // both ends; one minute past either bound is rejected.
            Assert.True(BackupProtectionCollector.IsRecent(now.AddDays(-31), now));
            Assert.False(BackupProtectionCollector.IsRecent(now.AddDays(-31).AddMinutes(-1), now));
            Assert.True(BackupProtectionCollector.IsRecent(now.AddDays(1), now));
            Assert.False(BackupProtectionCollector.IsRecent(now.AddDays(1).AddMinutes(1), now));
        }
    }
}
