/*
 * xUnit tests for EssentialCheckupRunner, which builds a four-check report on system drive space,
 * pending restart, problem devices and Windows Update configuration. Tests either stage registry
 * values and WMI rows through the Machine base helpers and call Run, or pass observations straight
 * to Evaluate and CollectDeviceBounded. Checks are picked out of the report by id, so the
 * assertions do not depend on check order.
 */
using System;
using System.Threading;
using Lordalix.PcDiagnostics.Engine;
using Microsoft.Win32;
using Xunit;

namespace Lordalix.PcDiagnostics.Engine.Tests
{
    public class EssentialCheckupTests : Machine
    {
        private const string Services = @"SYSTEM\CurrentControlSet\Services\";
        private const string Policy = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";

        /// <summary>
        /// Gives all four update-related services the same Start value, so a test can then override
        /// a single service.
        /// </summary>
        private void UpdateServices(int start)
        {
            foreach (string service in new[] { "wuauserv", "UsoSvc", "BITS", "WaaSMedicSvc" }) Set(Registry.LocalMachine, Services + service, "Start", start);
        }

        /// <summary>
        /// Looks a check up by its id in the report's checks list; Find returns null when no check
        /// has that id.
        /// </summary>
        private static EssentialCheckResult Check(EssentialCheckupResult report, string id) { return report.checks.Find(c => c.id == id); }

        [Fact]
        public void RunEvaluatesTheFourChecksAndTalliesThem()
        {
            // A RebootRequired key with no value is enough for the pending-restart check to report
            // Windows Update as the restart marker.
            Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", null, null);
            UpdateServices(3);
            // One device has problem code 28 and the other has code 0, so only the first is
            // listed, at medium severity.
            Cimv2("Win32_PnPEntity", "{'Name':'Base System Device','ConfigManagerErrorCode':28},{'Name':'Keyboard','ConfigManagerErrorCode':0}");
            EssentialCheckupResult report = EssentialCheckupRunner.Run(DateTime.UtcNow);
            // The expected tallies are 4 checks, 3 completed, 1 healthy, 2 needing attention and 1
            // not checkable. The drive check is the one that could not be checked, so completed
            // plus couldNotCheck equals the total.
            Assert.Equal(new[] { 4, 3, 1, 2, 1 }, new[] { report.totalChecks, report.completedChecks, report.healthy, report.needsAttention, report.couldNotCheck });
            Assert.Equal("could_not_check", Check(report, "system_drive_space").outcome);
            Assert.Equal("Windows Update", Value(Check(report, "pending_restart"), "Restart marker"));
            Assert.Equal(("attention", "medium"), Verdict(Check(report, "problem_devices")));
            Assert.Equal("Problem code 28", Value(Check(report, "problem_devices"), "Base System Device"));
            Assert.Equal("healthy", Check(report, "windows_update_configuration").outcome);
        }

        [Fact]
        public void SystemDriveThresholds()
        {
            const long GiB = 1024L * 1024 * 1024;
            // Passes only a drive observation and null for the other three inputs, so that only
            // the drive check's verdict is under test.
            Func<long, long, EssentialCheckResult> drive = (free, total) => Check(EssentialCheckupRunner.Evaluate(DateTime.UtcNow, new SystemDriveObservation { Readable = true, Root = @"C:\", FreeBytes = free, TotalBytes = total }, null, null, null), "system_drive_space");
            // 20 GiB free of 500 GiB (4%) is high severity, 12 of 100 (12%) is medium, and 15 of
            // 100 is healthy, so the thresholds lie between these cases.
            Assert.Equal(("attention", "high"), Verdict(drive(20 * GiB, 500 * GiB)));
            Assert.Equal(("attention", "medium"), Verdict(drive(12 * GiB, 100 * GiB)));
            Assert.Equal("healthy", drive(15 * GiB, 100 * GiB).outcome);
            // Free space larger than the total is inconsistent, so the result is could_not_check
            // rather than healthy.
            Assert.Equal("could_not_check", drive(200 * GiB, 100 * GiB).outcome);
        }

        [Fact]
        public void DisabledUpdateComponentsCountOncePerComponent()
        {
            // All four services start automatically, then two policy values and BITS at Start 4
            // are added on top. This gives three evidence rows, but the summary counts only two
            // independent components.
            UpdateServices(2);
            Set(Registry.LocalMachine, Policy, "NoAutoUpdate", 1);
            Set(Registry.LocalMachine, Policy, "AUOptions", 1);
            Set(Registry.LocalMachine, Services + "BITS", "Start", 4);
            EssentialCheckResult updates = Check(EssentialCheckupRunner.Run(DateTime.UtcNow), "windows_update_configuration");
            Assert.Equal(("attention", "medium"), Verdict(updates));
            Assert.Equal(3, updates.evidence.Count);
            Assert.StartsWith("2 independent", updates.summary);
        }

        [Fact]
        public void UnreadableUpdateSourceAndMissingServiceAreGaps()
        {
            UpdateServices(2);
            // NoAutoUpdate stored as a string instead of a DWORD and a deleted WaaSMedicSvc key
            // are both unreadable. That leaves 4 of 6 sources read, and the check becomes
            // could_not_check.
            Set(Registry.LocalMachine, Policy, "NoAutoUpdate", "0", RegistryValueKind.String);
            Registry.LocalMachine.DeleteSubKeyTree(Services + "WaaSMedicSvc");
            EssentialCheckResult updates = Check(EssentialCheckupRunner.Run(DateTime.UtcNow), "windows_update_configuration");
            Assert.Equal("could_not_check", updates.outcome);
            Assert.StartsWith("4 of 6", updates.summary);
        }

        [Fact]
        public void ManyProblemDevicesAreListedUpToFiveAndAnyOtherCodeIsHigh()
        {
            // Five code-28 devices plus one device with code 10. The code-10 device raises
            // severity to high, and evidence holds five listed devices plus an 'Additional
            // devices' row with a count of 1.
            Cimv2("Win32_PnPEntity", "{'ConfigManagerErrorCode':28},{'ConfigManagerErrorCode':28},{'ConfigManagerErrorCode':28},{'ConfigManagerErrorCode':28},{'ConfigManagerErrorCode':28},{'PNPClass':'USB','Manufacturer':' Acme ','ConfigManagerErrorCode':10}");
            EssentialCheckResult devices = Check(EssentialCheckupRunner.Run(DateTime.UtcNow), "problem_devices");
            Assert.Equal(("attention", "high"), Verdict(devices));
            Assert.Equal(6, devices.evidence.Count);
            Assert.Equal("1", Value(devices, "Additional devices"));
        }

        [Fact]
        public void SlowDeviceInventoryIsUnreadable()
        {
            // The delegate sleeps 2 s against a 50 ms bound, so the bounded call must return an
            // unreadable observation instead of the delegate's Readable result.
            DeviceObservation late = EssentialCheckupRunner.CollectDeviceBounded(() => { Thread.Sleep(2000); return new DeviceObservation { Readable = true }; }, TimeSpan.FromMilliseconds(50));
            Assert.False(late.Readable);
        }
    }
}
