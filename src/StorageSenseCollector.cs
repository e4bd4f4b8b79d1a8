/*
 * Reads the current user's Storage Sense policy from HKCU and turns six registry values into a
 * StorageSenseSnapshot. Collect opens the key read-only and passes the raw values by position to
 * FromRegistryValues, which parses each one through ReadSwitch or ReadNonNegative. Parse errors
 * are gathered in one list so every bad value is reported together, and a non-empty list makes the
 * whole snapshot unreadable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace Lordalix.PcDiagnostics.Engine {
    internal sealed class StorageSenseSnapshot {
        public bool Readable { get; set; }
        public bool MasterEnabled { get; set; }
        public bool TemporaryFilesEnabled { get; set; }
        public bool RecycleBinEnabled { get; set; }
        public bool DownloadsEnabled { get; set; }
        public int? DownloadsAgeDays { get; set; }
        public int? Cadence { get; set; }
        public string Limitation { get; set; }

        public static StorageSenseSnapshot Unreadable(string limitation) {
            return new StorageSenseSnapshot { Readable=false, Limitation=String.IsNullOrWhiteSpace(limitation) ? "Storage Sense evidence was unavailable." : limitation.Trim() };
        }
    }

    internal static class StorageSenseCollector {
        private const string RegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy";

        internal static StorageSenseSnapshot Collect(CancellationToken cancellationToken) {
            if (cancellationToken.IsCancellationRequested) {
                return StorageSenseSnapshot.Unreadable("Storage Sense collection was cancelled.");
            }
            try {
                // A missing key is not an error: every value is passed as null, and
                // FromRegistryValues then builds a readable snapshot from defaults, with the
                // master switch off.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, false)) {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Argument order matters: the value names map in turn to the master switch,
                    // cadence, temporary files, Recycle Bin, Downloads and Downloads age
                    // parameters of FromRegistryValues.
                    return FromRegistryValues(
                        key == null ? null : key.GetValue("01", null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                        key == null ? null : key.GetValue("2048", null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                        key == null ? null : key.GetValue("04", null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                        key == null ? null : key.GetValue("08", null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                        key == null ? null : key.GetValue("32", null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                        key == null ? null : key.GetValue("512", null, RegistryValueOptions.DoNotExpandEnvironmentNames)
                    );
                }
            } catch (OperationCanceledException) {
                // A cancellation thrown after the key opens is reported as cancelled rather than
                // as a read failure.
                return StorageSenseSnapshot.Unreadable("Storage Sense collection was cancelled.");
            } catch (Exception) {
                return StorageSenseSnapshot.Unreadable("The current user's Storage Sense policy could not be read.");
            }
        }

        /// <summary>
        /// Absent values default to false for the master switch and Downloads, true for temporary
        /// files and Recycle Bin, and null for the two numbers. Example: a master value of 5 and a
        /// temporary-files value of 2 add two messages, which are joined with a space into one
        /// limitation.
        /// </summary>
        internal static StorageSenseSnapshot FromRegistryValues(object masterEnable, object cadence, object temporaryFilesRule, object recycleBinRule, object downloadsRule, object downloadsAgeDays) {
            List<string> invalid = new List<string>();
            bool master = ReadSwitch(masterEnable, false, "Storage Sense master switch", invalid);
            bool temporary = ReadSwitch(temporaryFilesRule, true, "Temporary-files cleanup rule", invalid);
            bool recycleBin = ReadSwitch(recycleBinRule, true, "Recycle Bin cleanup rule", invalid);
            bool downloads = ReadSwitch(downloadsRule, false, "Downloads cleanup rule", invalid);
            int? age = ReadNonNegative(downloadsAgeDays, "Downloads cleanup age", invalid);
            int? visibleCadence = ReadNonNegative(cadence, "Storage Sense cadence", invalid);
            if (invalid.Count > 0) return StorageSenseSnapshot.Unreadable(String.Join(" ", invalid.ToArray()));
            return new StorageSenseSnapshot { Readable=true, MasterEnabled=master, TemporaryFilesEnabled=temporary, RecycleBinEnabled=recycleBin, DownloadsEnabled=downloads, DownloadsAgeDays=age, Cadence=visibleCadence };
        }

        /// <summary>
        /// Only 0 and 1 are valid; an invalid value records a message and returns the default, and
        /// the snapshot is then dropped because a message exists.
        /// </summary>
        private static bool ReadSwitch(object value, bool defaultValue, string name, IList<string> invalid) {
            if (value == null) return defaultValue;
            int raw;
            if (!WindowsEssentialEvidence.TryRegistryDword(value, out raw) || (raw != 0 && raw != 1)) {
                invalid.Add(name + " was not a recognised DWORD.");
                return defaultValue;
            }
            return raw == 1;
        }

        /// <summary>
        /// Null means not configured; a value that does not parse or is below zero is recorded as
        /// invalid, while zero is accepted.
        /// </summary>
        private static int? ReadNonNegative(object value, string name, IList<string> invalid) {
            if (value == null) return null;
            int raw;
            if (!WindowsEssentialEvidence.TryRegistryDword(value, out raw) || raw < 0) {
                invalid.Add(name + " was not a readable non-negative DWORD.");
                return null;
            }
            return raw;
        }
    }
}
