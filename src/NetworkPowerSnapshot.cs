/*
 * Carries aggregate counts for network adapter power-down settings plus a limitation note. Gap
 * returns an unreadable snapshot whose note is trimmed, capped at 256 characters, or defaulted
 * when blank.
 */
namespace Lordalix.PcDiagnostics.Engine
{
    internal sealed class NetworkPowerSnapshot {
        public bool Readable; public int ConnectedPhysical, MayPowerDown, PowerDownDisabled, UnknownSetting; public string Limitation;
        public static NetworkPowerSnapshot Gap(string text) { return new NetworkPowerSnapshot { Readable = false, Limitation = NetworkPowerCollector.Limit(text) }; }
    }

    internal static class NetworkPowerCollector {
        internal static string Limit(string value) { if (string.IsNullOrWhiteSpace(value)) return "Network power evidence was unavailable."; string text = value.Trim(); return text.Length <= 256 ? text : text.Substring(0, 256); }
    }
}
