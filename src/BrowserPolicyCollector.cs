/*
 * Counts how many of a fixed set of Edge and Chrome registry policy values are set, keeping none
 * of their contents, and turns those counts into a check result. Collect walks four roots in a
 * fixed order. ReadRoot reads the named single values and two list subkeys in each root. Every
 * accepted entry goes through Add, which raises one browser counter, one scope counter and one
 * group counter on the shared snapshot. A malformed value, passing the cap, cancellation or an
 * exception makes the whole result a gap rather than a partial count, and BrowserPolicyRule maps
 * the snapshot to an outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>Read-only aggregate evidence from fixed Edge/Chrome policy roots. Values never leave this assembly.</summary>
    internal sealed class BrowserPolicySnapshot
    {
        /// <summary>
        /// False marks a gap snapshot; its counters then keep their zero defaults and only
        /// Limitation carries meaning.
        /// </summary>
        public bool Readable;
        /// <summary>
        /// Add raises exactly one of Edge/Chrome, one of Machine/User and one of
        /// ForcedExtension/Page/Search per entry, so in a collected snapshot each split sums to
        /// TotalPolicies.
        /// </summary>
        public int EdgePolicies, ChromePolicies, MachinePolicies, UserPolicies, ForcedExtensionPolicies, PagePolicies, SearchPolicies;
        public string Limitation;
        /// <summary>
        /// Derived from the browser split only; CountsAreConsistent checks the scope and group
        /// splits against it.
        /// </summary>
        public int TotalPolicies { get { return EdgePolicies + ChromePolicies; } }

        /// <summary>
        /// The reason passes through Limit, so a blank reason becomes the default message and a
        /// long one is cut to 256 characters.
        /// </summary>
        public static BrowserPolicySnapshot Gap(string limitation)
        {
            return new BrowserPolicySnapshot { Readable = false, Limitation = BrowserPolicyCollector.Limit(limitation) };
        }
    }

    internal static class BrowserPolicyCollector
    {
        /// <summary>
        /// Upper bound on TotalPolicies; Add refuses the 65th entry, which turns the whole
        /// collection into a gap.
        /// </summary>
        internal const int MaximumPolicies = 64;
        private const string EdgePath = @"SOFTWARE\Policies\Microsoft\Edge";
        private const string ChromePath = @"SOFTWARE\Policies\Google\Chrome";
        /// <summary>
        /// Only these names are looked up as single values, and any other values in the policy keys
        /// are never read.
        /// </summary>
        private static readonly string[] EdgeStringPolicies = { "HomepageLocation", "NewTabPageLocation" };
        private static readonly string[] EdgeDwordPolicies = { "RestoreOnStartup" };
        private static readonly string[] ChromeStringPolicies = { "HomepageLocation", "DefaultSearchProviderSearchURL" };
        private static readonly string[] ChromeDwordPolicies = { "DefaultSearchProviderEnabled" };

        /// <summary>
        /// All four roots must read cleanly. A root whose key does not exist counts as zero
        /// entries, while one bad value or the cap anywhere returns a gap with no counts.
        /// </summary>
        internal static BrowserPolicySnapshot Collect(CancellationToken cancellationToken)
        {
            // Returns before any registry key is opened; cancellation requested later is thrown
            // inside ReadRoot and caught below.
            if (cancellationToken.IsCancellationRequested) return BrowserPolicySnapshot.Gap("Browser policy collection was cancelled.");
            var result = new BrowserPolicySnapshot
            {
                Readable = true,
                Limitation = "Only aggregate counts from allow-listed Edge and Chrome policy values were retained; policy values, URLs, extension identifiers, entry names and registry paths were not exported."
            };
            try
            {
                // The order fixes the flags each count gets: Edge before Chrome, machine before
                // user. The first failing root ends the walk, so later roots are not read.
                if (!ReadRoot(result, Registry.LocalMachine, true, true, EdgePath, EdgeStringPolicies, EdgeDwordPolicies, cancellationToken))
                    return BrowserPolicySnapshot.Gap("One or more allow-listed browser policy roots were unreadable or contained malformed evidence.");
                if (!ReadRoot(result, Registry.CurrentUser, true, false, EdgePath, EdgeStringPolicies, EdgeDwordPolicies, cancellationToken))
                    return BrowserPolicySnapshot.Gap("One or more allow-listed browser policy roots were unreadable or contained malformed evidence.");
                if (!ReadRoot(result, Registry.LocalMachine, false, true, ChromePath, ChromeStringPolicies, ChromeDwordPolicies, cancellationToken))
                    return BrowserPolicySnapshot.Gap("One or more allow-listed browser policy roots were unreadable or contained malformed evidence.");
                if (!ReadRoot(result, Registry.CurrentUser, false, false, ChromePath, ChromeStringPolicies, ChromeDwordPolicies, cancellationToken))
                    return BrowserPolicySnapshot.Gap("One or more allow-listed browser policy roots were unreadable or contained malformed evidence.");
                // Re-verifies the cap and both sums before the snapshot is returned.
                return CountsAreConsistent(result) ? result : BrowserPolicySnapshot.Gap("Browser policy aggregate counts were inconsistent.");
            }
            catch (OperationCanceledException) { return BrowserPolicySnapshot.Gap("Browser policy collection was cancelled."); }
            catch (Exception) { return BrowserPolicySnapshot.Gap("Browser policy evidence could not be read."); }
        }

        /// <summary>
        /// Accepts supplied counts only when readable and consistent. Example: edge 2, chrome 1,
        /// machine 2, user 1, forced 1, pages 1, search 1 gives total 3 with both sums 3, so the
        /// snapshot is kept; with search 0 the group sum is 2 and a gap is returned.
        /// </summary>
        internal static BrowserPolicySnapshot FromValues(bool readable, int edge, int chrome, int machine, int user, int forced, int pages, int search)
        {
            var result = new BrowserPolicySnapshot { Readable = readable, EdgePolicies = edge, ChromePolicies = chrome, MachinePolicies = machine, UserPolicies = user, ForcedExtensionPolicies = forced, PagePolicies = pages, SearchPolicies = search, Limitation = "Only aggregate allow-listed browser policy counts were retained." };
            return readable && CountsAreConsistent(result) ? result : BrowserPolicySnapshot.Gap("Browser policy evidence was incomplete or inconsistent.");
        }

        internal static bool IsValidStringPolicy(RegistryValueKind kind, object value)
        {
            // Only a REG_SZ value with visible text passes; expandable strings, multi-strings and
            // blank text fail, and a failure marks the collection malformed instead of skipping
            // the entry.
            return kind == RegistryValueKind.String && value is string && !string.IsNullOrWhiteSpace((string)value);
        }

        internal static bool IsValidDwordPolicy(RegistryValueKind kind, object value)
        {
            // Only REG_DWORD data is accepted, and the conversion confirms the value object can be
            // read as an Int32.
            if (kind != RegistryValueKind.DWord || value == null) return false;
            try { Convert.ToInt32(value, CultureInfo.InvariantCulture); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Opens the policy key read-only, and a missing key returns true with nothing counted.
        /// Single values come first, then RestoreOnStartupURLs as page entries and
        /// ExtensionInstallForcelist as forced-extension entries; false from any step propagates so
        /// Collect can return a gap.
        /// </summary>
        private static bool ReadRoot(BrowserPolicySnapshot snapshot, RegistryKey hive, bool edge, bool machine, string path, IEnumerable<string> stringPolicies, IEnumerable<string> dwordPolicies, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (RegistryKey root = hive.OpenSubKey(path))
            {
                if (root == null) return true;
                foreach (var name in stringPolicies)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The group comes from the name; for Chrome, DefaultSearchProviderSearchURL
                    // counts as search and HomepageLocation as page.
                    if (!ReadSinglePolicy(snapshot, root, name, edge, machine, PolicyGroupFor(name), false)) return false;
                }
                foreach (var name in dwordPolicies)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The same naming rule applies here: DefaultSearchProviderEnabled counts as
                    // search and RestoreOnStartup as page.
                    if (!ReadSinglePolicy(snapshot, root, name, edge, machine, PolicyGroupFor(name), true)) return false;
                }
                if (!ReadListPolicy(snapshot, root, "RestoreOnStartupURLs", edge, machine, "page", cancellationToken)) return false;
                if (!ReadListPolicy(snapshot, root, "ExtensionInstallForcelist", edge, machine, "forced", cancellationToken)) return false;
            }
            return true;
        }

        private static bool ReadSinglePolicy(BrowserPolicySnapshot snapshot, RegistryKey root, string name, bool edge, bool machine, string group, bool dword)
        {
            bool found = false;
            // The name is matched case-insensitively among existing values first, because
            // GetValueKind raises an exception for a name that is not present.
            foreach (var valueName in root.GetValueNames())
            {
                if (String.Equals(valueName, name, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
            }
            if (!found) return true; // Absence is normal; nothing may be inferred.
            RegistryValueKind kind = root.GetValueKind(name);
            // Raw data is read without expanding environment names; it is only validated and never
            // stored.
            object value = root.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (dword ? !IsValidDwordPolicy(kind, value) : !IsValidStringPolicy(kind, value)) return false;
            // A present, valid value counts once whatever its content; Add can still fail when the
            // cap is reached.
            return Add(snapshot, edge, machine, group);
        }

        /// <summary>
        /// Each value under the list subkey is one entry whatever its name, so three forcelist
        /// lines give three forced-extension counts. An invalid entry or the cap ends the list with
        /// false.
        /// </summary>
        private static bool ReadListPolicy(BrowserPolicySnapshot snapshot, RegistryKey root, string name, bool edge, bool machine, string group, CancellationToken cancellationToken)
        {
            using (RegistryKey list = root.OpenSubKey(name))
            {
                if (list == null) return true;
                foreach (var valueName in list.GetValueNames())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!IsValidStringPolicy(list.GetValueKind(valueName), list.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames)) || !Add(snapshot, edge, machine, group))
                        return false;
                }
            }
            return true;
        }

        private static bool Add(BrowserPolicySnapshot snapshot, bool edge, bool machine, string group)
        {
            // The cap is checked before incrementing, so TotalPolicies never exceeds
            // MaximumPolicies; with 64 already counted, the next entry returns false.
            if (snapshot.TotalPolicies >= MaximumPolicies) return false;
            if (edge) snapshot.EdgePolicies++; else snapshot.ChromePolicies++;
            if (machine) snapshot.MachinePolicies++; else snapshot.UserPolicies++;
            // Any group other than "forced" or "search" is counted as page, which covers the
            // "page" value from PolicyGroupFor and the restore-URL list.
            if (group == "forced") snapshot.ForcedExtensionPolicies++;
            else if (group == "search") snapshot.SearchPolicies++;
            else snapshot.PagePolicies++;
            return true;
        }

        private static string PolicyGroupFor(string name)
        {
            // Case-insensitive substring test: any name containing SearchProvider is "search", and
            // all others are "page".
            return name.IndexOf("SearchProvider", StringComparison.OrdinalIgnoreCase) >= 0 ? "search" : "page";
        }

        private static bool CountsAreConsistent(BrowserPolicySnapshot snapshot)
        {
            // Negative counters are rejected first, which matters for snapshots FromValues builds
            // from arbitrary numbers.
            if (snapshot == null || snapshot.EdgePolicies < 0 || snapshot.ChromePolicies < 0 ||
                snapshot.MachinePolicies < 0 || snapshot.UserPolicies < 0 || snapshot.ForcedExtensionPolicies < 0 ||
                snapshot.PagePolicies < 0 || snapshot.SearchPolicies < 0) return false;
            int total = snapshot.TotalPolicies;
            // The scope split and the group split must each equal the browser total, and the total
            // must stay within the cap.
            return total <= MaximumPolicies && snapshot.MachinePolicies + snapshot.UserPolicies == total &&
                snapshot.ForcedExtensionPolicies + snapshot.PagePolicies + snapshot.SearchPolicies == total;
        }

        /// <summary>
        /// Null or blank text becomes a fixed message; otherwise the text is trimmed and cut to its
        /// first 256 characters.
        /// </summary>
        internal static string Limit(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return "Browser policy evidence was unavailable.";
            string trimmed = value.Trim();
            return trimmed.Length <= 256 ? trimmed : trimmed.Substring(0, 256);
        }
    }

    /// <summary>
    /// Maps a snapshot to the browser_policy check result. Found policies never produce a worse
    /// outcome than healthy; the counts appear only as evidence.
    /// </summary>
    internal static class BrowserPolicyRule
    {
        internal static EssentialCheckResult Evaluate(DateTime observedAtUtc, BrowserPolicySnapshot snapshot)
        {
            // Round-trip "o" format of the UTC time keeps full precision and the UTC marker.
            string timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            // A null or unreadable snapshot gets a single Unknown evidence item instead of counts,
            // since a gap's zero counters would otherwise read as "no policies".
            if (snapshot == null || !snapshot.Readable)
                return Result(timestamp, "could_not_check", "information", "unknown", "As políticas dos browsers não puderam ser verificadas", "Uma ou mais fontes allow-listed ficaram ilegíveis ou continham evidência malformada.", snapshot == null ? "No evidence." : snapshot.Limitation, "Nenhuma alteração é recomendada a partir de evidência incompleta.", new List<EssentialEvidence>{ new EssentialEvidence{ label="Completude da leitura", value="Unknown", source="Read-only allow-listed Edge/Chrome policy roots"} });
            var evidence = Evidence(snapshot);
            // Zero entries across all four roots is reported as healthy, with the full count
            // evidence attached.
            if (snapshot.TotalPolicies == 0)
                return Result(timestamp, "healthy", "healthy", "confirmed", "Não foram encontradas políticas de browser", "As chaves allow-listed do Edge e Chrome não contêm políticas de página, pesquisa ou extensões forçadas.", snapshot.Limitation, "Nenhuma alteração é recomendada.", evidence);
            // Any positive count is still healthy, and the limitation text is prefixed with a note
            // that work, school or family policies can be legitimate.
            return Result(timestamp, "healthy", "healthy", "confirmed", "Existem políticas de browser configuradas", "Uma política pode explicar o aviso 'gerido pela sua organização' ou uma definição que regressa. Isto é informação e não prova software malicioso.", "Políticas de trabalho, escola ou família podem ser legítimas. " + snapshot.Limitation, "Confirma se reconheces esta gestão; num dispositivo gerido, fala com o responsável antes de alterar políticas.", evidence);
        }

        private static List<EssentialEvidence> Evidence(BrowserPolicySnapshot snapshot)
        {
            // Seven items in a fixed order, each value rendered with invariant culture; the scope
            // items are labelled with HKLM and HKCU sources.
            return new List<EssentialEvidence>{
                Item("Políticas Edge", snapshot.EdgePolicies, "Allow-listed Edge policy aggregate"),
                Item("Políticas Chrome", snapshot.ChromePolicies, "Allow-listed Chrome policy aggregate"),
                Item("Políticas de máquina", snapshot.MachinePolicies, "HKLM aggregate; no values retained"),
                Item("Políticas do utilizador", snapshot.UserPolicies, "HKCU aggregate; no values retained"),
                Item("Extensões forçadas", snapshot.ForcedExtensionPolicies, "Allow-listed policy count"),
                Item("Página e arranque", snapshot.PagePolicies, "Allow-listed policy count"),
                Item("Fornecedor de pesquisa", snapshot.SearchPolicies, "Allow-listed policy count")
            };
        }

        private static EssentialEvidence Item(string label, int value, string source)
        {
            return new EssentialEvidence { label = label, value = value.ToString(CultureInfo.InvariantCulture), source = source };
        }

        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, List<EssentialEvidence> evidence)
        {
            // The fixed id and area tie every outcome of this rule to one check.
            return new EssentialCheckResult { id = "browser_policy", area = "browser", outcome = outcome, severity = severity, confidence = confidence, title = title, summary = summary, limitation = limitation, recommendedAction = action, observedAtUtc = timestamp, evidence = evidence };
        }
    }
}
