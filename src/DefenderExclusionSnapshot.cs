/*
 * Data carriers for the Defender exclusion check: one input per registry exclusion before
 * counting, and a snapshot that holds only counts, the provider class and a limitation note.
 */
using Microsoft.Win32;

namespace Lordalix.PcDiagnostics.Engine
{
    internal sealed class DefenderExclusionInput
    {
        public DefenderExclusionKind Kind;
        public DefenderExclusionSource Source;
        public string Value;
        /// <summary>
        /// Value with environment variables expanded. IsBroad prefers this over Value.
        /// </summary>
        public string ResolvedValue;
    }

    internal sealed class DefenderExclusionSnapshot
    {
        public bool Readable;
        public DefenderProviderKind Provider;
        public int TotalExclusions;
        public int PathExclusions;
        public int ProcessExclusions;
        public int ExtensionExclusions;
        public int LocalExclusions;
        public int PolicyExclusions;
        public int BroadExclusions;
        public string Limitation;

        /// <summary>
        /// Builds a failure snapshot with every count at zero, Readable false and Provider Unknown.
        /// The limitation text is capped at 256 characters.
        /// </summary>
        public static DefenderExclusionSnapshot Gap(string limitation)
        {
            return new DefenderExclusionSnapshot {
                Readable = false, Provider = DefenderProviderKind.Unknown,
                Limitation = DefenderExclusionCollector.Limit(limitation)
            };
        }
    }
}
