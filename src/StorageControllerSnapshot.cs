/*
 * Plain data holders for the storage-controller check: a per-device observation pairing a PnP
 * device ID with a service name, and the aggregate snapshot that StorageControllerRule reads.
 */
using Microsoft.Win32;

namespace Lordalix.PcDiagnostics.Engine
{
    internal sealed class StorageControllerObservation
    {
        public string PnpDeviceId;
        public string ServiceName;
    }

    internal sealed class StorageControllerSnapshot
    {
        public bool Readable;
        public StorageControllerState State;
        public int Controllers;
        public int NvmeControllers;
        public int AhciControllers;
        public int VendorControllers;
        public int UnknownControllers;
        public int Error28Devices;
        public string SignedDriverSource;
        public string Limitation;

        /// <summary>
        /// Builds an unreadable snapshot with State and SignedDriverSource both set to Unknown and
        /// every count left at zero. The limitation text is passed through
        /// StorageControllerCollector.Limit.
        /// </summary>
        public static StorageControllerSnapshot Gap(string limitation)
        {
            return new StorageControllerSnapshot
            {
                Readable = false,
                State = StorageControllerState.Unknown,
                SignedDriverSource = "Unknown",
                Limitation = StorageControllerCollector.Limit(limitation)
            };
        }
    }
}
