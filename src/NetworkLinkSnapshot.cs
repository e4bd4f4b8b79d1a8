/*
 * Declares data holders for a network-link check: an aggregate snapshot with counts of physical
 * wired, connected and slow links, and a raw per-link observation whose properties stay untyped
 * objects.
 */
using System.Management;
namespace Lordalix.PcDiagnostics.Engine {
internal sealed class NetworkLinkSnapshot { public bool Readable; public int PhysicalWired; public int Connected; public int Slow; public string Limitation; public static NetworkLinkSnapshot Unknown(string limitation){return new NetworkLinkSnapshot{Readable=false,Limitation=limitation};} }
internal sealed class NetworkLinkObservation { public object HardwareInterface; public object Virtual; public object ConnectorPresent; public object InterfaceType; public object MediaConnectState; public object ReceiveLinkSpeed; public object TransmitLinkSpeed; }
}
