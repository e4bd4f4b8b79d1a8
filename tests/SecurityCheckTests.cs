/*
 * xUnit tests for the security checks: account hygiene, antivirus overlap, Defender exclusions,
 * disk encryption, organisation join and browser policy. Each test stages registry values with Set
 * and WMI data with Cimv2 or a namespace-keyed Wmi document, then runs one check by id and
 * compares its outcome, severity, title or labelled evidence values. Where the inputs are hard to
 * stage, pure helpers such as FromProducts and FromEntries are called directly. Titles and
 * evidence labels are compared verbatim, so renaming one in the engine breaks these tests.
 */
using System;
using System.Collections.Generic;
using Lordalix.PcDiagnostics.Engine;
using Microsoft.Win32;
using Xunit;

namespace Lordalix.PcDiagnostics.Engine.Tests
{
    public class SecurityCheckTests : Machine
    {
        private const string Winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        /// <summary>
        /// Four accounts: three are local (one disabled, one without a required password, one
        /// ordinary), and one non-local account is both disabled and passwordless. The expected
        /// local counts are 3, 1 and 1, so the non-local account must be left out.
        /// </summary>
        private const string Accounts = "{'Disabled':true,'PasswordRequired':true,'LocalAccount':true},{'Disabled':false,'PasswordRequired':false,'LocalAccount':true},{'Disabled':false,'PasswordRequired':true,'LocalAccount':true},{'Disabled':true,'PasswordRequired':false,'LocalAccount':false}";

        /// <summary>
        /// Builds the Wmi document from SecurityCenter2 AntiVirusProduct rows and one Defender
        /// MSFT_MpComputerStatus row. By default Defender reports real-time protection on in Normal
        /// mode.
        /// </summary>
        private static string Products(string products, string defender = "'RealTimeProtectionEnabled':true,'AMRunningMode':'Normal'")
        {
            return @"{'root\\SecurityCenter2':{'AntiVirusProduct':[" + products + @"]},'root\\Microsoft\\Windows\\Defender':{'MSFT_MpComputerStatus':[{" + defender + "}]}}";
        }

        [Fact]
        public void AccountHygieneFlagsAutomaticSignIn()
        {
            // AutoAdminLogon as DWORD 1 is enough for medium-severity attention.
            Set(Registry.LocalMachine, Winlogon, "AutoAdminLogon", 1);
            Cimv2("Win32_UserAccount", Accounts);
            EssentialCheckResult result = Run("account_hygiene");
            Assert.Equal(("attention", "medium"), Verdict(result));
            Assert.Equal(new[] { "3", "1", "1" }, new[] { Value(result, "Contas locais"), Value(result, "Contas desactivadas"), Value(result, "PasswordRequired=false") });
        }

        [Fact]
        public void AccountHygieneKeepsItsVerdictWithoutAccountsAndReadsTheUsualStringFlag()
        {
            // With no Win32_UserAccount rows, the verdict still comes from AutoAdminLogon; the
            // local-account count reads Unknown and the disabled-count row is absent.
            Set(Registry.LocalMachine, Winlogon, "AutoAdminLogon", 0);
            EssentialCheckResult withoutAccounts = Run("account_hygiene");
            Assert.Equal("healthy", withoutAccounts.outcome);
            Assert.Equal("Unknown", Value(withoutAccounts, "Contas locais"));
            Assert.Null(Value(withoutAccounts, "Contas desactivadas"));
            // The string "1" is accepted like the DWORD, but the string "yes" is not a recognised
            // flag and makes the check could_not_check.
            Set(Registry.LocalMachine, Winlogon, "AutoAdminLogon", "1", RegistryValueKind.String);
            Assert.Equal("attention", Run("account_hygiene").outcome);
            Set(Registry.LocalMachine, Winlogon, "AutoAdminLogon", "yes", RegistryValueKind.String);
            Assert.Equal("could_not_check", Run("account_hygiene").outcome);
        }

        [Fact]
        public void AntivirusOverlapCountsActiveEnginesAndTakesDefenderPassiveAsOff()
        {
            // Defender reports Passive Mode while sharing its product state with an active
            // product, yet the counts expect 2 engines on and 1 off. So passive mode counts as
            // off, and two active engines give high severity.
            Wmi(Products("{'displayName':'Contoso AV','productState':266240},{'displayName':'Fabrikam Shield','productState':397312},{'displayName':'Windows Defender','productState':397312}", "'RealTimeProtectionEnabled':true,'AMRunningMode':'Passive Mode'"));
            EssentialCheckResult result = Run("antivirus_overlap");
            Assert.Equal(("attention", "high"), Verdict(result));
            Assert.Equal(new[] { "3", "2", "1" }, new[] { Value(result, "Produtos registados"), Value(result, "Protecção em tempo real activa"), Value(result, "Protecção em tempo real inactiva") });
        }

        [Fact]
        public void AntivirusOverlapIsInconclusiveWithAnUnknownStateAndCountsARepeatedNameOnce()
        {
            // A product state that the rule cannot classify makes the whole check could_not_check.
            Wmi(Products("{'displayName':'Contoso AV','productState':266496}"));
            Assert.Equal("could_not_check", Run("antivirus_overlap").outcome);
            // Two names that differ only in case and surrounding spaces count as one active
            // product, so a single engine is healthy.
            AntivirusOverlapSnapshot repeated = AntivirusOverlapCollector.FromProducts(true, new[] { new AntivirusProductInput { Name = "Contoso AV", ProductState = 266240 }, new AntivirusProductInput { Name = " contoso av ", ProductState = 266240 } }, null, null);
            Assert.Equal(1, repeated.ActiveProducts);
            Assert.Equal("healthy", AntivirusOverlapRule.Evaluate(DateTime.UtcNow, repeated).outcome);
        }

        [Fact]
        public void DefenderExclusionsAreCountedOnceWithPolicyWinning()
        {
            // Each exclusion is stored as a value whose name is the excluded item; the value data
            // is 0.
            const string Local = @"SOFTWARE\Microsoft\Windows Defender\Exclusions\", Policy = @"SOFTWARE\Policies\Microsoft\Windows Defender\Exclusions\";
            Set(Registry.LocalMachine, Local + "Paths", @"C:\Users\maria\Downloads", 0);
            Set(Registry.LocalMachine, Local + "Processes", "build.exe", 0);
            Set(Registry.LocalMachine, Local + "Extensions", ".iso", 0);
            // The same Downloads path under the policy key, in different case, is counted once and
            // attributed to policy, giving 3 in total with 2 local and 1 from policy.
            Set(Registry.LocalMachine, Policy + "Paths", @"c:\users\maria\downloads", 0);
            Wmi(Products("{'displayName':'Windows Defender','productState':397568}"));
            EssentialCheckResult result = Run("defender_exclusion");
            Assert.Equal("Existem exclusões do Defender configuradas", result.title);
            // The broad count of 2 comes from the Downloads path and the .iso extension, while the
            // named process is not broad.
            Assert.Equal(new[] { "MicrosoftDefender", "3", "2", "1", "2" }, new[] { Value(result, "Contexto do antivírus"), Value(result, "Exclusões totais"), Value(result, "Exclusões locais"), Value(result, "Exclusões por política"), Value(result, "Exclusões amplas") });
        }

        [Fact]
        public void DefenderExclusionsNeedAnUnambiguousProvider()
        {
            // Defender registered alongside another product makes the exclusion provider
            // ambiguous, so the check refuses to judge.
            Wmi(Products("{'displayName':'Windows Defender','productState':397568},{'displayName':'Contoso AV','productState':266240}"));
            Assert.Equal("could_not_check", Run("defender_exclusion").outcome);
        }

        [Fact]
        public void BroadExclusionsAreRootsProfilesSystemFoldersWildcardsAndExtensions()
        {
            Func<DefenderExclusionKind, string, DefenderExclusionInput> entry = (kind, value) => new DefenderExclusionInput { Kind = kind, Source = DefenderExclusionSource.LocalConfiguration, Value = value };
            // Seven broad entries: a bare drive, the Windows folder, the Users root, the user
            // profile itself, a trailing wildcard, a wildcard process and an extension.
            var broad = new List<DefenderExclusionInput> { entry(DefenderExclusionKind.Path, "D:"), entry(DefenderExclusionKind.Path, @"C:\Windows\"), entry(DefenderExclusionKind.Path, @"C:\Users"), entry(DefenderExclusionKind.Path, @"C:\Users\maria"), entry(DefenderExclusionKind.Path, @"C:\Data\*"), entry(DefenderExclusionKind.Process, "*.exe"), entry(DefenderExclusionKind.Extension, ".log") };
            // Four narrow entries: subfolders below those roots, a UNC share and one named
            // process.
            var narrow = new List<DefenderExclusionInput> { entry(DefenderExclusionKind.Path, @"C:\Windows\Temp"), entry(DefenderExclusionKind.Path, @"C:\Users\maria\Projects"), entry(DefenderExclusionKind.Path, @"\\server\share"), entry(DefenderExclusionKind.Process, "build.exe") };
            broad.AddRange(narrow);
            // The last two arguments are the profile and Downloads paths that the classifier
            // compares against; of the 11 entries, 7 are broad.
            DefenderExclusionSnapshot snapshot = DefenderExclusionCollector.FromEntries(true, DefenderProviderKind.MicrosoftDefender, broad, @"C:\Users\maria", @"C:\Users\maria\Downloads");
            Assert.Equal(11, snapshot.TotalExclusions);
            Assert.Equal(7, snapshot.BroadExclusions);
        }

        [Fact]
        public void DiskEncryptionReportsADecryptedSystemVolume()
        {
            // D: is encrypted and protected, but C: is fully decrypted. The system volume decides
            // the verdict, so the result is high severity.
            Wmi(@"{'root\\CIMV2\\Security\\MicrosoftVolumeEncryption':{'Win32_EncryptableVolume':[{'DriveLetter':'D:','VolumeStatus':1,'ProtectionStatus':1},{'DriveLetter':'C:','VolumeStatus':0,'ProtectionStatus':0}]}}");
            EssentialCheckResult result = Run("disk_encryption");
            Assert.Equal(("attention", "high"), Verdict(result));
            Assert.Equal("Fully decrypted", Value(result, "Estado da encriptação"));
        }

        [Theory]
        [InlineData("{'DriveLetter':'C:','VolumeStatus':1,'ProtectionStatus':0}", "attention", "medium")]
        [InlineData("{'DriveLetter':'C:','VolumeStatus':1}", "could_not_check", "information")]
        [InlineData("{'DriveLetter':'E:','VolumeStatus':1,'ProtectionStatus':1}", "could_not_check", "information")]
        public void DiskEncryptionNeedsBothStatesOfTheSystemVolume(string volume, string outcome, string severity)
        {
            // Protection off on C: gives medium attention. A missing ProtectionStatus, or a list
            // that has no system volume (only E:), gives could_not_check.
            Wmi(@"{'root\\CIMV2\\Security\\MicrosoftVolumeEncryption':{'Win32_EncryptableVolume':[" + volume + "]}}");
            EssentialCheckResult result = Run("disk_encryption");
            Assert.Equal((outcome, severity), Verdict(result));
        }

        [Fact]
        public void OrganisationJoinReadsCloudDomainAndEnrollment()
        {
            // Any subkey under JoinInfo marks the cloud join, because the collector looks only at
            // SubKeyCount and never reads TenantId.
            Set(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo\3F2A1B7C9D4E", "TenantId", "x");
            Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\Enrollments\6B2C9E0A", "ProviderID", "MS DM Server");
            Cimv2("Win32_ComputerSystem", "{'PartOfDomain':true}");
            EssentialCheckResult result = Run("organisation_join");
            Assert.Equal("O Windows reporta gestão organizacional", result.title);
            Assert.Equal(new[] { "Registered", "Registered", "Registered" }, new[] { Value(result, "Registo cloud"), Value(result, "Domínio local"), Value(result, "Gestão MDM") });
        }

        [Fact]
        public void OrganisationJoinNeedsTheDomainFlagAndIgnoresEmptyRegistrations()
        {
            // JoinInfo exists but has no subkeys, so cloud stays NotRegistered. A whitespace-only
            // ProviderID is blank and does not count as an MDM enrollment.
            Set(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo", null, null);
            Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\Enrollments\6B2C9E0A", "ProviderID", " ");
            // A row without PartOfDomain leaves the domain flag null, which turns the whole
            // snapshot into a gap.
            Cimv2("Win32_ComputerSystem", "{'Name':'PC'}");
            Assert.Equal("could_not_check", Run("organisation_join").outcome);
            // With PartOfDomain false, all three states are NotRegistered, which gives the
            // no-registration title.
            Cimv2("Win32_ComputerSystem", "{'PartOfDomain':false}");
            EssentialCheckResult result = Run("organisation_join");
            Assert.Equal("Não foi observado registo organizacional", result.title);
            Assert.Equal("NotRegistered", Value(result, "Gestão MDM"));
        }

        [Fact]
        public void BrowserPolicyCountsAllowListedValuesBySourceAndGroup()
        {
            // One Edge machine policy, one Chrome machine policy and one Chrome user extension
            // force-list entry are tallied into seven count values by source and policy group.
            Set(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Edge", "HomepageLocation", "https://intranet.example");
            Set(Registry.LocalMachine, @"SOFTWARE\Policies\Google\Chrome", "DefaultSearchProviderEnabled", 1);
            Set(Registry.CurrentUser, @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist", "1", "abcdefghijklmnopabcdefghijklmnop;https://clients.example/update");
            EssentialCheckResult result = Run("browser_policy");
            Assert.Equal("Existem políticas de browser configuradas", result.title);
            // Evidence is compared as a positional list, so the order of the evidence rows is part
            // of what is tested.
            Assert.Equal(new[] { "1", "2", "2", "1", "1", "1", "1" }, result.evidence.ConvertAll(e => e.value).ToArray());
        }

        [Fact]
        public void BrowserPolicyWithAMalformedValueIsAGap()
        {
            // RestoreOnStartup stored as a string instead of a DWORD is malformed, and a single
            // malformed value makes the whole check could_not_check.
            Set(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Edge", "RestoreOnStartup", "4", RegistryValueKind.String);
            Assert.Equal("could_not_check", Run("browser_policy").outcome);
        }
    }
}
