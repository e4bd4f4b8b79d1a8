/*
 * xUnit tests for ten system checks: battery health, Fast Startup, memory channel, network link,
 * page file, service startup, system clock, system protection, app package integrity and user
 * profile. Most tests stage registry values with Set and WMI rows with Cimv2 or Wmi, then run one
 * check by id. Service startup, system protection and user profile are also driven through the
 * FromObservations or FromValues helpers, so inputs that the test machine cannot stage go straight
 * to the rule. Several tests restage the same source repeatedly to walk one check through its
 * healthy, attention and could_not_check cases.
 */
using System;
using System.Linq;
using System.Threading;
using Lordalix.PcDiagnostics.Engine;
using Microsoft.Win32;
using Xunit;

namespace Lordalix.PcDiagnostics.Engine.Tests
{
    public class SystemCheckTests : Machine
    {
        private const string Power = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";

        /// <summary>
        /// Formats a UTC time as a WMI DMTF datetime with zero microseconds and a +000 offset; for
        /// example, a time of 14:05:09 ends in 140509.000000+000.
        /// </summary>
        private static string Dmtf(DateTime utc) { return utc.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".000000+000"; }

        [Fact]
        public void BatteryHealthFlagsThirtyPercentWear()
        {
            // Wear is 1 − 35000/50000 = 30%, shown with one decimal as 30.0% and judged medium.
            Cimv2("Win32_Battery", "{'DesignCapacity':50000,'FullChargeCapacity':35000}");
            EssentialCheckResult result = Run("battery_health");
            Assert.Equal(("attention", "medium"), Verdict(result));
            Assert.Equal("30.0%", Value(result, "Estimated wear"));
        }

        [Theory]
        [InlineData("", "confirmed", "No battery was reported")]
        [InlineData("{'DesignCapacity':50000,'FullChargeCapacity':45000},{'DesignCapacity':40000,'FullChargeCapacity':39000}", "unknown", "Battery capacity could not be checked")]
        [InlineData("{'DesignCapacity':50000,'FullChargeCapacity':52000}", "unknown", "Battery health could not be determined")]
        public void BatteryHealthNeedsOneBatteryWithConsistentCapacities(string batteries, string confidence, string title)
        {
            // No battery gives a confirmed could_not_check. Two batteries, or a full charge above
            // design (52000 > 50000), leave confidence unknown.
            Cimv2("Win32_Battery", batteries);
            EssentialCheckResult result = Run("battery_health");
            Assert.Equal(("could_not_check", confidence, title), (result.outcome, result.confidence, result.title));
        }

        [Fact]
        public void FastStartupReportsADisabledSetting()
        {
            // HiberbootEnabled 0 reads as Fast Startup disabled, which is healthy.
            Set(Registry.LocalMachine, Power, "HiberbootEnabled", 0);
            EssentialCheckResult result = Run("fast_startup");
            Assert.Equal(("healthy", "Fast Startup is disabled"), (result.outcome, result.title));
        }

        [Fact]
        public void FastStartupTakesAnAbsentValueAsEnabledButNotAnOddOne()
        {
            // The key exists but HiberbootEnabled is absent, so the setting is taken as enabled
            // and the summary says the value was absent.
            Set(Registry.LocalMachine, Power, "HibernateEnabled", 1);
            Assert.StartsWith("The value was absent", Run("fast_startup").summary);
            // A value of 2 is neither 0 nor 1, so the result is could_not_check; deleting the key
            // afterwards gives the unreadable-key limitation.
            Set(Registry.LocalMachine, Power, "HiberbootEnabled", 2);
            Assert.Equal("could_not_check", Run("fast_startup").outcome);
            Registry.LocalMachine.DeleteSubKeyTree(Power);
            Assert.Equal("The Fast Startup Registry key was unreadable.", Run("fast_startup").limitation);
        }

        [Fact]
        public void MemoryChannelFlagsMemoryBelowItsRatedSpeed()
        {
            // Both modules run at 2666 against ratings of 3200 and 2933. Two modules of one type
            // give the MultiModule arrangement and low-severity attention.
            Cimv2("Win32_PhysicalMemory", "{'Speed':3200,'ConfiguredClockSpeed':2666,'SMBIOSMemoryType':26},{'Speed':2933,'ConfiguredClockSpeed':2666,'SMBIOSMemoryType':26}");
            EssentialCheckResult result = Run("memory_channel");
            Assert.Equal(("attention", "low"), Verdict(result));
            Assert.Equal("MultiModule", Value(result, "Arranjo agregado"));
        }

        [Fact]
        public void MemoryChannelArrangementMixedModulesAndItsCap()
        {
            // One of three modules has a different SMBIOSMemoryType. Speeds match, so the outcome
            // is healthy, but mixed modules read Yes and the arrangement becomes Unknown.
            Cimv2("Win32_PhysicalMemory", "{'Speed':3200,'ConfiguredClockSpeed':3200,'SMBIOSMemoryType':26},{'Speed':3200,'ConfiguredClockSpeed':3200,'SMBIOSMemoryType':24},{'Speed':3200,'ConfiguredClockSpeed':3200,'SMBIOSMemoryType':26}");
            EssentialCheckResult result = Run("memory_channel");
            Assert.Equal(("healthy", "Unknown", "Yes"), (result.outcome, Value(result, "Arranjo agregado"), Value(result, "Módulos mistos")));
            // Nine modules are more than the collector accepts, which gives the bounded-limit
            // limitation.
            Cimv2("Win32_PhysicalMemory", string.Join(",", Enumerable.Repeat("{'Speed':3200,'ConfiguredClockSpeed':3200}", 9)));
            Assert.Equal("Memory inventory exceeded the bounded limit.", Run("memory_channel").limitation);
            // Without a rated Speed there is nothing to compare the configured clock against, so
            // the result is could_not_check.
            Cimv2("Win32_PhysicalMemory", "{'ConfiguredClockSpeed':2666,'SMBIOSMemoryType':26},{'ConfiguredClockSpeed':2666,'SMBIOSMemoryType':26}");
            Assert.Equal("could_not_check", Run("memory_channel").outcome);
        }

        /// <summary>
        /// Property fragment for a physical, non-virtual adapter with its connector present; tests
        /// append a connection state and link speeds to it.
        /// </summary>
        private const string Ethernet = "'HardwareInterface':true,'Virtual':false,'InterfaceType':6,'ConnectorPresent':true";

        [Fact]
        public void NetworkLinkFlagsALinkAtOneHundredMegabits()
        {
            // Receive is 1 Gbit/s but transmit is 100 Mbit/s, which gives low-severity attention.
            // The virtual adapter is left out of the three counts of 1.
            Wmi(@"{'root\\StandardCimv2':{'MSFT_NetAdapter':[{" + Ethernet + ",'MediaConnectState':1,'ReceiveLinkSpeed':1000000000,'TransmitLinkSpeed':100000000},{'HardwareInterface':false,'Virtual':true}]}}");
            EssentialCheckResult result = Run("network_link");
            Assert.Equal(("attention", "low"), Verdict(result));
            Assert.Equal(new[] { "1", "1", "1" }, result.evidence.ConvertAll(e => e.value).ToArray());
        }

        [Theory]
        [InlineData(Ethernet + ",'MediaConnectState':2", "Network-link evidence was incomplete.", "Não existe um link com fio ligado para avaliar")]
        [InlineData("'Virtual':false,'InterfaceType':6", "Physical adapter classification was incomplete.", null)]
        [InlineData(Ethernet + ",'MediaConnectState':0", "Physical wired-link connection state was incomplete.", null)]
        [InlineData(Ethernet + ",'MediaConnectState':1,'ReceiveLinkSpeed':0,'TransmitLinkSpeed':1000000000", "Connected wired-link speed evidence was incomplete.", null)]
        public void NetworkLinkNeedsAConnectedFullyClassifiedAdapter(string adapter, string limitation, string title)
        {
            // Each row lacks one piece: a connected link, HardwareInterface, a known connection
            // state, or a non-zero receive speed. The first row is judged by its title and the
            // rest by their limitation text.
            Wmi(@"{'root\\StandardCimv2':{'MSFT_NetAdapter':[{" + adapter + "}]}}");
            EssentialCheckResult result = Run("network_link");
            Assert.Equal("could_not_check", result.outcome);
            if (title == null) Assert.Equal(limitation, result.limitation); else Assert.Equal(title, result.title);
        }

        private static void Paging(string system, string settings, string usage, string os = "{'TotalVisibleMemorySize':16777216}")
        {
            // Builds one cimv2 document with system, page-file setting, page-file usage and OS
            // rows. The default OS row reports 16777216 KB, which is 16 GiB of visible memory.
            Wmi(@"{'root\\cimv2':{'Win32_ComputerSystem':[" + system + "],'Win32_PageFileSetting':[" + settings + "],'Win32_PageFileUsage':[" + usage + "],'Win32_OperatingSystem':[" + os + "]}}");
        }

        [Fact]
        public void PageFileFlagsVirtualMemorySwitchedOff()
        {
            // Manual management with no setting and no usage row means there is no page file,
            // which is high severity.
            Paging("{'AutomaticManagedPagefile':false}", "", "");
            EssentialCheckResult result = Run("page_file");
            Assert.Equal(("attention", "high"), Verdict(result));
        }

        [Fact]
        public void PageFileManualLimitAutomaticModeAndIncompleteEvidence()
        {
            // A fixed 1024 MB page file with 16 GiB of memory is medium attention, while 2048 MB
            // is healthy, and automatic management needs no rows.
            Paging("{'AutomaticManagedPagefile':false}", "{'InitialSize':1024,'MaximumSize':1024}", "{'AllocatedBaseSize':1024}");
            Assert.Equal(("attention", "medium"), Verdict(Run("page_file")));
            Paging("{'AutomaticManagedPagefile':false}", "{'InitialSize':2048,'MaximumSize':2048}", "{'AllocatedBaseSize':2048}");
            Assert.Equal("healthy", Run("page_file").outcome);
            Paging("{'AutomaticManagedPagefile':true}", "", "");
            Assert.Equal("healthy", Run("page_file").outcome);
            // A string instead of a bool gives the invalid-type limitation, and an OS row without
            // a memory size gives could_not_check.
            Paging("{'AutomaticManagedPagefile':'yes'}", "", "");
            Assert.Equal("Paging-file management mode had an invalid type.", Run("page_file").limitation);
            Paging("{'AutomaticManagedPagefile':true}", "", "", "{}");
            Assert.Equal("could_not_check", Run("page_file").outcome);
        }

        [Fact]
        public void ServiceStartupCountsAutomaticWin32Services()
        {
            const string Services = @"SYSTEM\CurrentControlSet\Services\";
            // Only the type 32 and type 16 services with Start 2 count as automatic, giving 2
            // automatic and 0 delayed. Spooler has Start 3, and the type 1 disk entry has Start 0.
            Set(Registry.LocalMachine, Services + "Dnscache", "Type", 32);
            Set(Registry.LocalMachine, Services + "Dnscache", "Start", 2);
            Set(Registry.LocalMachine, Services + "Contoso Agent", "Type", 16);
            Set(Registry.LocalMachine, Services + "Contoso Agent", "Start", 2);
            Set(Registry.LocalMachine, Services + "Contoso Agent", "DelayedAutostart", 0);
            Set(Registry.LocalMachine, Services + "Spooler", "Type", 272);
            Set(Registry.LocalMachine, Services + "Spooler", "Start", 3);
            Set(Registry.LocalMachine, Services + "disk", "Type", 1);
            Set(Registry.LocalMachine, Services + "disk", "Start", 0);
            EssentialCheckResult result = Run("service_startup");
            Assert.Equal(("healthy", "2", "0"), (result.outcome, Value(result, "Serviços automáticos"), Value(result, "Serviços automáticos atrasados")));
        }

        /// <summary>
        /// A type 16, Start 2 service with DelayedAutostart 1, where only the executable path
        /// varies.
        /// </summary>
        private static ServiceStartupObservation Delayed(string imagePath) { return new ServiceStartupObservation { Type = 16, Start = 2, DelayedAutostart = 1, ImagePath = imagePath }; }

        [Fact]
        public void ServiceStartupFlagsManyDelayedServicesOutsideWindows()
        {
            // Twenty delayed services: 10 under /opt/vendor, 5 under \SystemRoot\System32, and 5
            // quoted svchost paths with arguments under /win. With /win as the Windows directory,
            // only the 10 /opt paths count as third-party.
            var entries = Enumerable.Range(0, 10).Select(i => Delayed("/opt/vendor/agent" + i + ".exe -service"))
                .Concat(Enumerable.Range(0, 5).Select(i => Delayed(@"\SystemRoot\System32\svc" + i + ".exe")))
                .Concat(Enumerable.Range(0, 5).Select(i => Delayed("\"/win/System32/svchost.exe\" -k netsvcs")));
            ServiceStartupSnapshot snapshot = ServiceStartupCollector.FromObservations(entries, "/win", CancellationToken.None);
            Assert.Equal((20, 10), (snapshot.Delayed, snapshot.ThirdPartyDelayed));
            EssentialCheckResult result = ServiceStartupRule.Evaluate(DateTime.UtcNow, snapshot);
            Assert.Equal(("attention", "low"), Verdict(result));
            // Swapping one third-party entry for a Windows one keeps 20 delayed but only 9
            // third-party, which is healthy. So the attention threshold lies between 9 and 10
            // third-party services.
            snapshot = ServiceStartupCollector.FromObservations(entries.Skip(1).Concat(new[] { Delayed(@"\SystemRoot\System32\svchost.exe") }), "/win", CancellationToken.None);
            Assert.Equal(("healthy", 20, 9), (ServiceStartupRule.Evaluate(DateTime.UtcNow, snapshot).outcome, snapshot.Delayed, snapshot.ThirdPartyDelayed));
        }

        [Fact]
        public void ServiceStartupRefusesMalformedEntriesAndUnplaceableExecutables()
        {
            Func<ServiceStartupObservation, string> limitation = entry => ServiceStartupCollector.FromObservations(new[] { entry }, "/win", CancellationToken.None).Limitation;
            // Type 0x30 combines the 16 and 32 bits and is refused. Start 5 is out of range, a
            // bare file name or a name ending in .exe2 cannot be placed, and DelayedAutostart 2 is
            // neither 0 nor 1.
            Assert.Equal("Service type evidence was incomplete.", limitation(new ServiceStartupObservation { Type = 0x30, Start = 2 }));
            Assert.Equal("Service startup evidence was incomplete.", limitation(new ServiceStartupObservation { Type = 16, Start = 5 }));
            Assert.Equal("Delayed service executable location was incomplete.", limitation(Delayed("svc.exe")));
            Assert.Equal("Delayed service executable location was incomplete.", limitation(Delayed("/win/svc.exe2")));
            Assert.Equal("Delayed service startup evidence was incomplete.", limitation(new ServiceStartupObservation { Type = 16, Start = 2, DelayedAutostart = 2 }));
        }

        [Fact]
        public void SystemClockFlagsAClockBehindTheBootTime()
        {
            DateTime now = DateTime.UtcNow;
            // The local clock reads two days before the last boot, which is impossible and judged
            // high severity.
            Cimv2("Win32_OperatingSystem", "{'LocalDateTime':'" + Dmtf(now.AddDays(-2)) + "','LastBootUpTime':'" + Dmtf(now) + "'}");
            EssentialCheckResult result = Run("system_clock");
            Assert.Equal(("attention", "high"), Verdict(result));
        }

        [Fact]
        public void SystemClockWithoutAReferenceOrFarAheadIsInconclusive()
        {
            DateTime now = DateTime.UtcNow;
            // Without LastBootUpTime there is no reference. A clock three days after boot is
            // inconsistent, 20 hours after boot is healthy, and a missing LocalDateTime is
            // unreadable.
            Cimv2("Win32_OperatingSystem", "{'LocalDateTime':'" + Dmtf(now) + "'}");
            Assert.Equal("A referência temporal local não está disponível", Run("system_clock").title);
            Cimv2("Win32_OperatingSystem", "{'LocalDateTime':'" + Dmtf(now) + "','LastBootUpTime':'" + Dmtf(now.AddDays(-3)) + "'}");
            Assert.Equal("A evidência temporal é inconsistente", Run("system_clock").title);
            Cimv2("Win32_OperatingSystem", "{'LocalDateTime':'" + Dmtf(now) + "','LastBootUpTime':'" + Dmtf(now.AddHours(-20)) + "'}");
            Assert.Equal("healthy", Run("system_clock").outcome);
            Cimv2("Win32_OperatingSystem", "{'LastBootUpTime':'" + Dmtf(now) + "'}");
            Assert.Equal("The Windows clock was not readable.", Run("system_clock").limitation);
        }

        private static void Restore(string interval, string points)
        {
            // Builds the root\default document from one SystemRestoreConfig row and any number of
            // SystemRestore points.
            Wmi(@"{'root\\default':{'SystemRestoreConfig':[" + interval + "],'SystemRestore':[" + points + "]}}");
        }

        [Fact]
        public void SystemProtectionIsHealthyWithARecentPoint()
        {
            // The points are 10 and 3 days old, so the count is 2 and the age of 3 days comes from
            // the newest point.
            Restore("{'RPSessionInterval':1}", "{'CreationTime':'" + Dmtf(DateTime.UtcNow.AddDays(-10)) + "'},{'CreationTime':'" + Dmtf(DateTime.UtcNow.AddDays(-3)) + "'}");
            EssentialCheckResult result = Run("system_protection");
            Assert.Equal(("healthy", "2", "3 days"), (result.outcome, Value(result, "Pontos de restauro"), Value(result, "Idade do mais recente")));
        }

        [Fact]
        public void SystemProtectionReportsProtectionSwitchedOff()
        {
            // RPSessionInterval 0 reads as protection switched off, which gives medium attention.
            Restore("{'RPSessionInterval':0}", "");
            EssentialCheckResult result = Run("system_protection");
            Assert.Equal(("attention", "medium", "A protecção do sistema está desactivada"), (result.outcome, result.severity, result.title));
        }

        [Fact]
        public void SystemProtectionReportsNoRestorePoints()
        {
            // Protection is on but there are no points, which gives low attention, and the
            // newest-age row is left out.
            Restore("{'RPSessionInterval':1}", "");
            EssentialCheckResult result = Run("system_protection");
            Assert.Equal(("attention", "low", "A leitura foi completa mas não encontrou pontos de restauro."), (result.outcome, result.severity, result.summary));
            Assert.Null(Value(result, "Idade do mais recente"));
        }

        [Fact]
        public void SystemProtectionNeedsAConfigurationAndValidPoints()
        {
            // A config row without RPSessionInterval is unreadable, and a point dated two days in
            // the future is rejected as an invalid timestamp.
            Restore("{'Description':'no interval'}", "");
            Assert.Equal("could_not_check", Run("system_protection").outcome);
            Restore("{'RPSessionInterval':1}", "{'CreationTime':'" + Dmtf(DateTime.UtcNow.AddDays(2)) + "'}");
            Assert.Equal("A restore-point timestamp was invalid.", Run("system_protection").limitation);
            // FromValues rejects an interval of 2, and an interval of 0 still reads as switched
            // off.
            Assert.False(SystemProtectionCollector.FromValues(true, 2, null, null, true).Readable);
            Assert.Equal("attention", SystemProtectionRule.Evaluate(DateTime.UtcNow, SystemProtectionCollector.FromValues(true, 0, null, null, true)).outcome);
        }

        /// <summary>
        /// Key in the user hive whose subkey names are the full names of the registered packages.
        /// </summary>
        private const string Packages = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\";

        [Fact]
        public void AppPackageIntegrityCountsEachAllowListedPrefixOnce()
        {
            // Only the calculator prefix matches, twice for two architectures, and it counts once.
            // WindowsStoreX does not count as the store prefix, so the evidence reads 7, 1 and 6.
            foreach (string package in new[] { "Microsoft.WindowsStoreX_1.0.0.0_x64__8wekyb3d8bbwe", "Microsoft.WindowsCalculator_11.2.0.0_x64__8wekyb3d8bbwe", "Microsoft.WindowsCalculator_11.2.0.0_arm64__8wekyb3d8bbwe" })
                Set(Registry.CurrentUser, Packages + package, null, null);
            EssentialCheckResult result = Run("app_package_integrity");
            Assert.Equal(("attention", "low"), Verdict(result));
            Assert.Equal(new[] { "7", "1", "6" }, result.evidence.ConvertAll(e => e.value).ToArray());
        }

        [Fact]
        public void AppPackageIntegrityNeedsThePackageRegistrations()
        {
            // With no package keys the check is could_not_check; one registration for each of the
            // seven prefixes makes it healthy.
            Assert.Equal("could_not_check", Run("app_package_integrity").outcome);
            foreach (string prefix in new[] { "Microsoft.WindowsStore", "Microsoft.DesktopAppInstaller", "Microsoft.Windows.Photos", "Microsoft.ScreenSketch", "Microsoft.WindowsCalculator", "MicrosoftWindows.Client.WebExperience", "MicrosoftWindows.Client.CBS" })
                Set(Registry.CurrentUser, Packages + prefix + "_1.0.0.0_x64__8wekyb3d8bbwe", null, null);
            Assert.Equal("healthy", Run("app_package_integrity").outcome);
        }

        [Fact]
        public void UserProfileMatchingItsRegistrationIsNormal()
        {
            // FromValues arguments follow the lambda below: readable, whether the path matches the
            // registration, a third flag, then the temporary and failure counts.
            Assert.False(UserProfileCollector.Collect(default).Readable);
            EssentialCheckResult result = UserProfileRule.Evaluate(DateTime.UtcNow, UserProfileCollector.FromValues(true, true, false, 0, 0));
            Assert.Equal(("healthy", "Normal"), (result.outcome, Value(result, "Estado do perfil")));
        }

        [Fact]
        public void UserProfileNeedsPathAndEventsToAgree()
        {
            Func<bool, int, int, EssentialCheckResult> evaluate = (match, temporary, failures) => UserProfileRule.Evaluate(DateTime.UtcNow, UserProfileCollector.FromValues(true, match, true, temporary, failures));
            // A mismatch with temporary evidence is high-severity Temporary, and a mismatch with
            // only failures is LoadFailed. A match with a temporary event, a mismatch with none,
            // or 60 and 41 events all give could_not_check.
            EssentialCheckResult temporary = evaluate(false, 1, 2);
            Assert.Equal(("attention", "high", "Temporary"), (temporary.outcome, temporary.severity, Value(temporary, "Estado do perfil")));
            Assert.Equal("LoadFailed", Value(evaluate(false, 0, 1), "Estado do perfil"));
            Assert.Equal("could_not_check", evaluate(true, 1, 0).outcome);
            Assert.Equal("could_not_check", evaluate(false, 0, 0).outcome);
            Assert.Equal("could_not_check", evaluate(false, 60, 41).outcome);
        }
    }
}
