/*
 * Builds an aggregate, privacy-reduced snapshot of the machine's storage-controller driver stack
 * from WMI. Collect runs CollectCore on a background thread under an 8 second limit that also
 * honours a caller token. CollectCore reads controller IDs, storage-class Plug and Play devices
 * and signed-driver metadata in that order, each capped and each able to abort the whole reading.
 * It then links controllers to their driver service names. FromObservations classifies each
 * service as NVMe, AHCI, vendor RAID/VMD or unknown, and FromValues checks the counts before
 * choosing a single state. Every failure, cap overflow or ambiguity becomes a Gap snapshot instead
 * of partial data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading;

namespace Lordalix.PcDiagnostics.Engine
{
    internal static class StorageControllerCollector
    {
        /// <summary>
        /// A 65th controller from WMI, or a 65th observation passed to FromObservations, turns the
        /// whole reading into a Gap.
        /// </summary>
        internal const int MaximumControllers = 64;
        /// <summary>
        /// Caps both the PnP rows read and the error-28 count accepted by FromValues.
        /// </summary>
        internal const int MaximumPnpDevices = 128;
        internal const int DefaultTimeoutMs = 8000;
        /// <summary>
        /// Only used to bound how many signed-driver rows are enumerated. 128 rows are accepted,
        /// and the 129th returns false.
        /// </summary>
        private const int MaximumSignedDrivers = 128;
        internal static StorageControllerSnapshot Collect(CancellationToken token)
        {
            return CollectBounded(CollectCore, TimeSpan.FromMilliseconds(DefaultTimeoutMs), token);
        }

        /// <summary>
        /// Runs collect on a background worker and polls it until it finishes, the caller's token
        /// is cancelled, or timeout elapses. The linked source lets this method cancel the token
        /// passed to the worker on either condition. Returns a Gap for invalid arguments,
        /// cancellation, timeout, a thrown exception or a null result.
        /// </summary>
        internal static StorageControllerSnapshot CollectBounded(
            Func<CancellationToken, StorageControllerSnapshot> collect,
            TimeSpan timeout,
            CancellationToken token)
        {
            if (collect == null || timeout <= TimeSpan.Zero || token.IsCancellationRequested)
            {
                return StorageControllerSnapshot.Gap("Storage-controller collection was cancelled or invalid.");
            }

            using (CancellationTokenSource collectionSource = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                CancellationToken collectionToken = collectionSource.Token;
                StorageControllerSnapshot result = null;
                // Exceptions are swallowed here, which leaves result null. The null-coalescing
                // return below then reports that as a failure Gap.
                Thread worker = new Thread(delegate()
                {
                    try
                    {
                        result = collect(collectionToken);
                    }
                    catch (Exception)
                    {
                    }
                });
                worker.IsBackground = true;
                worker.Name = "Lordalix PC Diagnostic storage-controller evidence";
                System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();
                worker.Start();

                // Waits in slices of at most 25 ms, so caller cancellation is noticed within about
                // 25 ms even though Join itself cannot observe the token.
                while (worker.IsAlive)
                {
                    if (token.IsCancellationRequested)
                    {
                        collectionSource.Cancel();
                        return StorageControllerSnapshot.Gap("Storage-controller collection was cancelled.");
                    }

                    // Example: with an 8000 ms timeout and 7990 ms elapsed, remaining is 10 ms, so
                    // the final Join waits 10 ms instead of 25 before the next check returns the
                    // time-limit Gap.
                    TimeSpan remaining = timeout - elapsed.Elapsed;
                    if (remaining <= TimeSpan.Zero)
                    {
                        collectionSource.Cancel();
                        return StorageControllerSnapshot.Gap("Storage-controller evidence exceeded its time limit.");
                    }
                    worker.Join(remaining < TimeSpan.FromMilliseconds(25)
                        ? remaining
                        : TimeSpan.FromMilliseconds(25));
                }
                // The loop exits only once the worker is no longer alive, so this Join returns at
                // once. It marks the point after which result is read.
                worker.Join();

                // These checks run again after completion because the worker can finish during the
                // last slice. A result produced after cancellation or at or past the limit is
                // discarded rather than reported.
                if (token.IsCancellationRequested)
                {
                    return StorageControllerSnapshot.Gap("Storage-controller collection was cancelled.");
                }
                if (elapsed.Elapsed >= timeout)
                {
                    return StorageControllerSnapshot.Gap("Storage-controller evidence exceeded its time limit.");
                }
                return result ?? StorageControllerSnapshot.Gap("Storage-controller evidence failed or was not returned.");
            }
        }

        /// <summary>
        /// Any read that returns false, any malformed or duplicate PnP ID, a cancellation or any
        /// other exception ends with a Gap. A successful snapshot therefore always rests on
        /// complete inventories from all three queries.
        /// </summary>
        private static StorageControllerSnapshot CollectCore(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return StorageControllerSnapshot.Gap("Storage-controller collection was cancelled.");
            }

            try
            {
                List<string> controllerIds = new List<string>();
                if (!ReadControllerIds(controllerIds, token))
                {
                    return StorageControllerSnapshot.Gap("The storage-controller inventory was incomplete or exceeded its cap.");
                }

                List<PnpObservation> pnpDevices = new List<PnpObservation>();
                if (!ReadPnpDevices(pnpDevices, token))
                {
                    return StorageControllerSnapshot.Gap("The storage-related Plug and Play inventory was incomplete or exceeded its cap.");
                }

                // The signed-driver query runs only when at least one controller was found. With
                // zero controllers this is true, but FromValues still rejects a zero count as a
                // Gap.
                bool signedDriverSourceReadable = controllerIds.Count == 0 || ReadSignedDriverSource(token);
                if (!signedDriverSourceReadable)
                {
                    return StorageControllerSnapshot.Gap("Signed storage-driver metadata was incomplete or exceeded its cap.");
                }

                // Keyed case-insensitively so controller IDs from Win32_SCSIController match PnP
                // IDs that differ only in letter case.
                var pnpLookup = new Dictionary<string, PnpObservation>(StringComparer.OrdinalIgnoreCase);
                int error28 = 0;
                foreach (PnpObservation observation in pnpDevices)
                {
                    token.ThrowIfCancellationRequested();
                    // A null row, a blank ID or the same ID appearing twice makes the
                    // controller-to-service mapping unreliable, so the whole snapshot becomes a
                    // Gap instead of picking one row.
                    if (observation == null
                        || string.IsNullOrWhiteSpace(observation.PnpDeviceId)
                        || pnpLookup.ContainsKey(observation.PnpDeviceId))
                    {
                        return StorageControllerSnapshot.Gap("Storage-controller correlation metadata was incomplete or ambiguous.");
                    }
                    pnpLookup.Add(observation.PnpDeviceId, observation);
                    // Counts error code 28 across every storage-class PnP device returned, not
                    // only those matched to a controller. Devices whose error code was absent are
                    // not counted.
                    if (observation.ErrorCode.HasValue && observation.ErrorCode.Value == 28U)
                    {
                        error28++;
                    }
                }

                List<StorageControllerObservation> observations = new List<StorageControllerObservation>();
                foreach (string controllerId in controllerIds)
                {
                    token.ThrowIfCancellationRequested();
                    PnpObservation pnp;
                    // A controller with no matching PnP row gets a null service name, which
                    // classifies as Unknown and then makes FromValues return a Gap.
                    observations.Add(new StorageControllerObservation
                    {
                        PnpDeviceId = controllerId,
                        ServiceName = pnpLookup.TryGetValue(controllerId, out pnp)
                            ? pnp.ServiceName
                            : null
                    });
                }
                return FromObservations(
                    true,
                    true,
                    signedDriverSourceReadable,
                    observations,
                    error28);
            }
            catch (OperationCanceledException)
            {
                return StorageControllerSnapshot.Gap("Storage-controller collection was cancelled.");
            }
            catch (Exception)
            {
                return StorageControllerSnapshot.Gap("Storage-controller metadata could not be read.");
            }
        }

        /// <summary>
        /// Counts controllers by the class of their driver service and passes the tallies to
        /// FromValues. The counter increments before the cap test, so observation 65 is the one
        /// that triggers the Gap.
        /// </summary>
        internal static StorageControllerSnapshot FromObservations(
            bool controllerSourceReadable,
            bool pnpSourceReadable,
            bool signedDriverSourceReadable,
            IEnumerable<StorageControllerObservation> observations,
            int error28Devices)
        {
            if (!controllerSourceReadable || !pnpSourceReadable || observations == null)
            {
                return StorageControllerSnapshot.Gap("Storage-controller source evidence was incomplete.");
            }

            int controllers = 0;
            int nvme = 0;
            int ahci = 0;
            int vendor = 0;
            int unknown = 0;
            foreach (StorageControllerObservation observation in observations)
            {
                controllers++;
                if (controllers > MaximumControllers
                    || observation == null
                    || string.IsNullOrWhiteSpace(observation.PnpDeviceId))
                {
                    return StorageControllerSnapshot.Gap("The storage-controller inventory was malformed or exceeded its cap.");
                }

                switch (ClassifyService(observation.ServiceName))
                {
                    case StorageStackClass.Nvme:
                        nvme++;
                        break;
                    case StorageStackClass.Ahci:
                        ahci++;
                        break;
                    case StorageStackClass.VendorRaidOrVmd:
                        vendor++;
                        break;
                    default:
                        unknown++;
                        break;
                }
            }
            return FromValues(
                controllerSourceReadable,
                pnpSourceReadable,
                signedDriverSourceReadable,
                controllers,
                nvme,
                ahci,
                vendor,
                unknown,
                error28Devices);
        }

        /// <summary>
        /// Validates raw counts before choosing a state: both sources readable, 1 to 64
        /// controllers, no negative counts, error-28 count at most 128, class counts summing
        /// exactly to controllers, and no Unknown controller. Example: 3 controllers as 2 NVMe + 1
        /// AHCI with 0 error-28 devices gives StandardStack, while the same counts with 1 error-28
        /// device give MissingDriver.
        /// </summary>
        internal static StorageControllerSnapshot FromValues(
            bool controllerSourceReadable,
            bool pnpSourceReadable,
            bool signedDriverSourceReadable,
            int controllers,
            int nvmeControllers,
            int ahciControllers,
            int vendorControllers,
            int unknownControllers,
            int error28Devices)
        {
            if (!controllerSourceReadable
                || !pnpSourceReadable
                || (controllers > 0 && !signedDriverSourceReadable)
                || controllers <= 0
                || controllers > MaximumControllers
                || nvmeControllers < 0
                || ahciControllers < 0
                || vendorControllers < 0
                || unknownControllers < 0
                || error28Devices < 0
                || error28Devices > MaximumPnpDevices
                || nvmeControllers + ahciControllers + vendorControllers + unknownControllers != controllers
                || unknownControllers > 0)
            {
                return StorageControllerSnapshot.Gap("Storage-controller evidence was incomplete, ambiguous, malformed or outside its bounded limits.");
            }

            // Precedence is: any error-28 device means MissingDriver even when a vendor stack is
            // present, then VendorStack, then StandardStack.
            StorageControllerState state =
                error28Devices > 0 ? StorageControllerState.MissingDriver :
                vendorControllers > 0 ? StorageControllerState.VendorStack :
                StorageControllerState.StandardStack;
            // Only counts and fixed class states leave this method. Device IDs and service names
            // read earlier are not copied into the snapshot.
            return new StorageControllerSnapshot
            {
                Readable = true,
                State = state,
                Controllers = controllers,
                NvmeControllers = nvmeControllers,
                AhciControllers = ahciControllers,
                VendorControllers = vendorControllers,
                UnknownControllers = unknownControllers,
                Error28Devices = error28Devices,
                SignedDriverSource = controllers > 0 ? "Readable" : "NotRequired",
                Limitation = "Only fixed current-stack classes, source-completeness states and aggregate controller/error counts were retained; controller names, device IDs, service names, driver providers, versions, INF files and signers were not exported. This reading cannot prove a previous BIOS/controller mode, disk failure, data loss or the correct replacement driver."
            };
        }

        /// <summary>
        /// Trims, then matches the whole name case-insensitively, so " StorNVMe " is Nvme. A
        /// partial name such as "iaStor" matches nothing and is Unknown, as is any null, blank or
        /// unlisted service.
        /// </summary>
        internal static StorageStackClass ClassifyService(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                return StorageStackClass.Unknown;
            }
            string value = serviceName.Trim();
            if (string.Equals(value, "stornvme", StringComparison.OrdinalIgnoreCase))
            {
                return StorageStackClass.Nvme;
            }
            if (string.Equals(value, "storahci", StringComparison.OrdinalIgnoreCase))
            {
                return StorageStackClass.Ahci;
            }
            string[] vendorServices =
            {
                "iaStorV", "iaStorAV", "iaStorAVC", "iaStorAC", "iaStorA",
                "iaStorE", "iaStorVD", "iaStorVDC", "iaStorNVMe",
                "rcraid", "rcbottom", "rccfg"
            };
            foreach (string vendorService in vendorServices)
            {
                if (string.Equals(value, vendorService, StringComparison.OrdinalIgnoreCase))
                {
                    return StorageStackClass.VendorRaidOrVmd;
                }
            }
            return StorageStackClass.Unknown;
        }

        /// <summary>
        /// Fills destination with non-blank controller PnP IDs. Returns false when a 65th row
        /// appears or any row has a blank ID, so the caller never gets a truncated list.
        /// </summary>
        private static bool ReadControllerIds(
            IList<string> destination,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            const string query = "SELECT PNPDeviceID FROM Win32_SCSIController";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection controllers = searcher.Get())
            {
                foreach (ManagementBaseObject item in controllers)
                {
                    using (item)
                    {
                        token.ThrowIfCancellationRequested();
                        // The cap is checked before adding, so exactly 64 IDs can be accepted and
                        // the next row fails.
                        if (destination.Count >= MaximumControllers)
                        {
                            return false;
                        }
                        string value = ReadString(item, "PNPDeviceID");
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            return false;
                        }
                        destination.Add(value);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The WHERE clause limits rows to three storage-related PnP classes. Any row beyond 128,
        /// or any error code that cannot convert to uint, fails the whole read.
        /// </summary>
        private static bool ReadPnpDevices(
            IList<PnpObservation> destination,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            const string query =
                "SELECT PNPDeviceID, Service, ConfigManagerErrorCode " +
                "FROM Win32_PnPEntity " +
                "WHERE PNPClass='SCSIAdapter' OR PNPClass='HDC' OR PNPClass='Storage'";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection devices = searcher.Get())
            {
                foreach (ManagementBaseObject item in devices)
                {
                    using (item)
                    {
                        token.ThrowIfCancellationRequested();
                        if (destination.Count >= MaximumPnpDevices)
                        {
                            return false;
                        }
                        uint? errorCode;
                        if (!TryReadUint(item, "ConfigManagerErrorCode", out errorCode))
                        {
                            return false;
                        }
                        // PnpDeviceId may be null here. The validation loop in CollectCore rejects
                        // such rows instead of this method.
                        destination.Add(new PnpObservation
                        {
                            PnpDeviceId = ReadString(item, "PNPDeviceID"),
                            ServiceName = ReadString(item, "Service"),
                            ErrorCode = errorCode
                        });
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Enumerates matching signed-driver rows only to confirm the source can be read within its
        /// cap. No property of any row is read or kept.
        /// </summary>
        private static bool ReadSignedDriverSource(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            const string query =
                "SELECT DeviceID FROM Win32_PnPSignedDriver " +
                "WHERE DeviceClass='SCSIADAPTER' OR DeviceClass='HDC'";
            int count = 0;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection drivers = searcher.Get())
            {
                foreach (ManagementBaseObject item in drivers)
                {
                    using (item)
                    {
                        token.ThrowIfCancellationRequested();
                        count++;
                        if (count > MaximumSignedDrivers)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null for a missing WMI value. Otherwise the value is converted with the
        /// invariant culture.
        /// </summary>
        private static string ReadString(ManagementBaseObject item, string property)
        {
            object value = item[property];
            return value == null
                ? null
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null property counts as a successful read with no value, and a device reporting no
        /// code is not treated as an error. Only a value that Convert.ToUInt32 rejects, such as a
        /// negative number or non-numeric text, returns false.
        /// </summary>
        private static bool TryReadUint(ManagementBaseObject item, string property, out uint? value)
        {
            value = null;
            object raw = item[property];
            if (raw == null)
            {
                return true;
            }
            try
            {
                value = Convert.ToUInt32(raw, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Whitespace or null becomes a fixed unavailable message. Other text is trimmed and cut to
        /// at most 256 characters.
        /// </summary>
        internal static string Limit(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Storage-controller evidence was unavailable.";
            }
            string trimmed = value.Trim();
            return trimmed.Length <= 256 ? trimmed : trimmed.Substring(0, 256);
        }

        /// <summary>
        /// Holds one Win32_PnPEntity row only for use inside CollectCore. It is never exposed,
        /// which keeps device IDs and service names out of the snapshot.
        /// </summary>
        private sealed class PnpObservation
        {
            public string PnpDeviceId;
            public string ServiceName;
            public uint? ErrorCode;
        }
    }
}
