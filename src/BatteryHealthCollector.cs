/*
 * Reads battery design and full-charge capacity from the WMI Win32_Battery class and turns it into
 * a BatteryHealthSnapshot that holds either the capacities or a short limitation text. Collect
 * wraps the WMI query in CollectBounded, which runs it on a separate background thread and waits
 * at most DefaultTimeoutMs. QueryWmi builds one BatteryReading per returned row and hands the list
 * to CreateSnapshot, which accepts only zero records or exactly one. Timeouts, cancellation and
 * exceptions thrown by the query delegate end as Unreadable snapshots instead of reaching the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading;

namespace Lordalix.PcDiagnostics.Engine {
    internal sealed class BatteryHealthSnapshot {
        /// <summary>
        /// Readable false means the check could not be made; Readable true with Present false means
        /// no battery record was found.
        /// </summary>
        public bool Readable { get; set; }
        public bool Present { get; set; }
        public int RecordsRead { get; set; }
        /// <summary>
        /// Null when WMI gave no value or a value of zero or below, because ReadCapacity maps both
        /// cases to null.
        /// </summary>
        public long? DesignCapacityMwh { get; set; }
        public long? FullChargeCapacityMwh { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Set only on unreadable snapshots, already trimmed and capped by Limit.
        /// </summary>
        public string Limitation { get; set; }

        public static BatteryHealthSnapshot Unreadable(string limitation) {
            return new BatteryHealthSnapshot { Readable = false, Present = false, Limitation = Limit(limitation) };
        }

        public static BatteryHealthSnapshot Absent() {
            return new BatteryHealthSnapshot { Readable = true, Present = false, RecordsRead = 0, Unit = "mWh" };
        }

        /// <summary>
        /// Blank input becomes a fixed fallback text; other text is trimmed and cut to 256
        /// characters, so a 300-character message keeps only its first 256.
        /// </summary>
        private static string Limit(string value) {
            if (String.IsNullOrWhiteSpace(value)) return "Battery evidence was unavailable.";
            string trimmed = value.Trim();
            return trimmed.Length > 256 ? trimmed.Substring(0, 256) : trimmed;
        }
    }

    internal sealed class BatteryReading {
        public long? DesignCapacityMwh { get; set; }
        public long? FullChargeCapacityMwh { get; set; }
        public string Unit { get; set; }
    }

    internal static class BatteryHealthCollector {
        /// <summary>
        /// 3.5 seconds, the wait that Collect passes to CollectBounded.
        /// </summary>
        internal const int DefaultTimeoutMs = 3500;

        internal static BatteryHealthSnapshot Collect(CancellationToken cancellationToken) {
            return CollectBounded(delegate { return QueryWmi(cancellationToken); }, TimeSpan.FromMilliseconds(DefaultTimeoutMs), cancellationToken);
        }

        /// <summary>
        /// Invalid arguments or an already cancelled token return Unreadable without starting a
        /// thread.
        /// </summary>
        internal static BatteryHealthSnapshot CollectBounded(Func<BatteryHealthSnapshot> collect, TimeSpan timeout, CancellationToken cancellationToken) {
            if (collect == null || timeout <= TimeSpan.Zero || cancellationToken.IsCancellationRequested) {
                return BatteryHealthSnapshot.Unreadable("Battery collection was cancelled or invalid.");
            }

            // Shared between the worker and the calling thread; its fields are read only after
            // Join has returned true.
            var holder = new BatteryCollectionHolder();
            Thread thread = new Thread(delegate() {
                try {
                    if (!cancellationToken.IsCancellationRequested) holder.Result = collect();
                } catch (Exception ex) {
                    // Only the exception type name is kept, and it only selects which fixed
                    // message is returned below, so no exception text reaches the snapshot.
                    holder.Error = ex.GetType().Name;
                }
            });
            // A background thread does not keep the process alive, which matters because a
            // timed-out worker is not stopped and may still be running.
            thread.IsBackground = true;
            thread.Name = "Lordalix PC Diagnostic battery evidence";
            thread.Start();
            if (!thread.Join(timeout)) return BatteryHealthSnapshot.Unreadable("Battery evidence exceeded its time limit.");
            // Checked after a successful join so cancellation wins over any result; a cancellation
            // inside QueryWmi throws in the worker, sets Error, and is reported here as cancelled
            // rather than as a failure.
            if (cancellationToken.IsCancellationRequested) return BatteryHealthSnapshot.Unreadable("Battery collection was cancelled.");
            if (holder.Result == null) {
                return BatteryHealthSnapshot.Unreadable(String.IsNullOrWhiteSpace(holder.Error) ? "Battery evidence was not returned." : "Battery evidence failed without exposing device details.");
            }
            return holder.Result;
        }

        /// <summary>
        /// A null list is unreadable, an empty list means no battery, and two or more records are
        /// refused because the check cannot tell which one to report. The single reading must be
        /// non-null and labelled exactly "mWh"; its capacities are copied even when null, and the
        /// rule judges them.
        /// </summary>
        internal static BatteryHealthSnapshot CreateSnapshot(IList<BatteryReading> readings) {
            if (readings == null) return BatteryHealthSnapshot.Unreadable("Battery records were unavailable.");
            if (readings.Count == 0) return BatteryHealthSnapshot.Absent();
            if (readings.Count != 1) return BatteryHealthSnapshot.Unreadable("Battery evidence contained multiple records and could not be matched safely.");
            BatteryReading reading = readings[0];
            if (reading == null || !String.Equals(reading.Unit, "mWh", StringComparison.Ordinal)) {
                return BatteryHealthSnapshot.Unreadable("Battery capacity units were missing or not relative to mWh.");
            }
            return new BatteryHealthSnapshot {
                Readable = true,
                Present = true,
                RecordsRead = 1,
                DesignCapacityMwh = reading.DesignCapacityMwh,
                FullChargeCapacityMwh = reading.FullChargeCapacityMwh,
                Unit = "mWh"
            };
        }

        /// <summary>
        /// Every row is labelled mWh here, and the token is checked before each row so a cancelled
        /// request stops enumeration with OperationCanceledException.
        /// </summary>
        private static BatteryHealthSnapshot QueryWmi(CancellationToken cancellationToken) {
            var readings = new List<BatteryReading>();
            using (var searcher = new ManagementObjectSearcher("SELECT DesignCapacity, FullChargeCapacity FROM Win32_Battery"))
            using (var battery = searcher.Get()) {
                foreach (ManagementObject row in battery) {
                    cancellationToken.ThrowIfCancellationRequested();
                    readings.Add(new BatteryReading {
                        DesignCapacityMwh = ReadCapacity(row, "DesignCapacity"),
                        FullChargeCapacityMwh = ReadCapacity(row, "FullChargeCapacity"),
                        Unit = "mWh"
                    });
                }
            }
            return CreateSnapshot(readings);
        }

        /// <summary>
        /// Missing, non-numeric or non-positive values all yield null; for example 0 becomes null
        /// while 45000 is returned as 45000.
        /// </summary>
        private static long? ReadCapacity(ManagementObject item, string property) {
            try {
                if (item == null || item[property] == null) return null;
                long value = Convert.ToInt64(item[property], CultureInfo.InvariantCulture);
                return value > 0L ? value : (long?)null;
            } catch (Exception) {
                return null;
            }
        }

        private sealed class BatteryCollectionHolder {
            public BatteryHealthSnapshot Result { get; set; }
            public string Error { get; set; }
        }
    }
}
