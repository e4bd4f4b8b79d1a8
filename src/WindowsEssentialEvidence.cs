/*
 * Reads local machine state without changing it: system drive space through DriveInfo,
 * pending-restart markers and Windows Update policy and service start values from HKLM, and Plug
 * and Play devices with a nonzero error code through WMI. Each Collect method returns its own
 * observation object, which the caller is left to interpret. The registry readers swallow
 * exceptions and count only the sources they could read, so callers can tell an absent setting
 * from an unreadable one. CollectProblemDevices has no catch of its own, so a WMI failure or
 * timeout reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace Lordalix.PcDiagnostics.Engine
{
    // Internal, read-only evidence adapters for the Windows Essential Checkup.
    internal static class WindowsEssentialEvidence
    {
        /// <summary>
        /// Bounds the WMI enumeration in CollectProblemDevices.
        /// </summary>
        private static readonly TimeSpan WmiTimeout = TimeSpan.FromSeconds(3);

        private const string AutomaticUpdatePolicyPath =
            @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        private const string ServicesPath = @"SYSTEM\CurrentControlSet\Services";

        /// <summary>
        /// Derives the drive from the Windows folder, for example C:\Windows gives root C:\. An
        /// empty root, a drive that is not ready or a non-fixed drive all yield Unreadable.
        /// FreeBytes is AvailableFreeSpace, the space available to the current user, which can be
        /// less than the drive's total free space.
        /// </summary>
        internal static SystemDriveObservation CollectSystemDrive()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string root = Path.GetPathRoot(windows);
            if (string.IsNullOrWhiteSpace(root))
            {
                return SystemDriveObservation.Unreadable();
            }

            var drive = new DriveInfo(root);
            if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
            {
                return SystemDriveObservation.Unreadable();
            }

            return new SystemDriveObservation
            {
                Readable = true,
                Root = drive.Name,
                TotalBytes = drive.TotalSize,
                FreeBytes = drive.AvailableFreeSpace,
            };
        }

        /// <summary>
        /// The first two markers count when the key merely exists (valueName null); the Session
        /// Manager marker needs the PendingFileRenameOperations value to be present. Only the first
        /// marker found sets MarkerSource, so the order of these calls decides which source is
        /// reported.
        /// </summary>
        internal static RestartObservation CollectPendingRestart()
        {
            var observation = new RestartObservation();
            ReadMarker(observation, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
                null, "Component Based Servicing");
            ReadMarker(observation, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
                null, "Windows Update");
            ReadMarker(observation, @"SYSTEM\CurrentControlSet\Control\Session Manager",
                "PendingFileRenameOperations", "Session Manager");
            return observation;
        }

        /// <summary>
        /// Makes six reads, matching UpdateConfigurationObservation.RequiredSourceCount, so
        /// ReadableSources equals ExpectedSources only when all six succeed. Both policy reads
        /// share one component key, so NoAutoUpdate=1 and AUOptions=1 together give one disabled
        /// key but two evidence entries.
        /// </summary>
        internal static UpdateConfigurationObservation CollectWindowsUpdateConfiguration()
        {
            var observation = new UpdateConfigurationObservation();
            ReadUpdatePolicyDword(observation, "NoAutoUpdate", 1,
                "automatic_updates_policy", "Automatic Updates policy");
            ReadUpdatePolicyDword(observation, "AUOptions", 1,
                "automatic_updates_policy", "Automatic Updates policy");
            ReadUpdateServiceStart(observation, "wuauserv", "Windows Update service");
            ReadUpdateServiceStart(observation, "UsoSvc", "Update Orchestrator service");
            ReadUpdateServiceStart(observation, "BITS", "Background Intelligent Transfer Service");
            ReadUpdateServiceStart(observation, "WaaSMedicSvc", "Windows Update Medic service");
            return observation;
        }

        /// <summary>
        /// Readable is set true only after the whole enumeration finishes. TotalProblems counts
        /// every matching device, but at most five are kept in Problems; with seven problem
        /// devices, TotalProblems is 7 and Problems holds 5.
        /// </summary>
        internal static DeviceObservation CollectProblemDevices()
        {
            var observation = new DeviceObservation { Readable = false };

            var options = new EnumerationOptions
            {
                Timeout = WmiTimeout,
                ReturnImmediately = false,
                Rewindable = false,
            };
            var query = new ObjectQuery(
                "SELECT Name, PNPClass, Manufacturer, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            using (var searcher = new ManagementObjectSearcher(
                new ManagementScope(@"\\.\root\cimv2"), query, options))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject item in results)
                {
                    // Disposes each management object once its properties have been read.
                    using (item)
                    {
                        uint? code = ReadUInt(item, "ConfigManagerErrorCode");
                        // Repeats the query's filter; a device whose code cannot be read or
                        // converted is skipped and not counted.
                        if (!code.HasValue || code.Value == 0)
                        {
                            continue;
                        }

                        observation.TotalProblems++;
                        // Code 28 means the device drivers are not installed.
                        if (code.Value != 28)
                        {
                            observation.HasNonMissingDriverProblem = true;
                        }

                        if (observation.Problems.Count < 5)
                        {
                            observation.Problems.Add(new DeviceProblemObservation
                            {
                                DisplayName = BuildDeviceDescription(item),
                                ProblemCode = code.Value,
                            });
                        }
                    }
                }
            }

            observation.Readable = true;
            return observation;
        }

        /// <summary>
        /// SourcesRead rises once OpenSubKey returns, even when the key is null, so a missing key
        /// counts as read while an exception from opening it does not. Failures are swallowed and
        /// leave MarkerPresent unchanged.
        /// </summary>
        private static void ReadMarker(RestartObservation result, string path, string valueName, string source)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, writable: false))
                {
                    result.SourcesRead++;
                    bool hasMarker = valueName == null
                        ? key != null
                        : key != null && key.GetValue(valueName) != null;
                    if (hasMarker && !result.MarkerPresent)
                    {
                        result.MarkerPresent = true;
                        result.MarkerSource = source;
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable marker remains absence of evidence rather than an alarm.
            }
        }

        /// <summary>
        /// A missing policy key or a missing value counts as readable without marking anything
        /// disabled. A value of another type, such as a string, is not counted, which keeps
        /// ReadableSources below ExpectedSources. Only an exact match with disablingValue records
        /// disabled evidence.
        /// </summary>
        private static void ReadUpdatePolicyDword(
            UpdateConfigurationObservation result,
            string valueName,
            int disablingValue,
            string componentKey,
            string label)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AutomaticUpdatePolicyPath, writable: false))
                {
                    if (key == null)
                    {
                        result.ReadableSources++;
                        return;
                    }

                    // Reads the stored value without environment expansion; expansion would only
                    // affect string values, which TryRegistryDword rejects anyway.
                    object raw = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (raw == null)
                    {
                        result.ReadableSources++;
                        return;
                    }

                    int value;
                    if (!TryRegistryDword(raw, out value))
                    {
                        return;
                    }

                    result.ReadableSources++;
                    if (value == disablingValue)
                    {
                        result.MarkDisabled(
                            componentKey,
                            label,
                            valueName + "=" + value.ToString(CultureInfo.InvariantCulture) + " (explicitly disabled)",
                            "HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU\\" + valueName);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike the policy reader, a missing service key or a missing or non-DWORD Start value is
        /// not counted as readable. Start 4 is the Windows service start type for Disabled; any
        /// other start value is counted as read without recording evidence.
        /// </summary>
        private static void ReadUpdateServiceStart(
            UpdateConfigurationObservation result,
            string serviceName,
            string label)
        {
            string path = ServicesPath + "\\" + serviceName;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, writable: false))
                {
                    if (key == null)
                    {
                        return;
                    }

                    object raw = key.GetValue("Start", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    int start;
                    if (raw == null || !TryRegistryDword(raw, out start))
                    {
                        return;
                    }

                    result.ReadableSources++;
                    if (start == 4)
                    {
                        result.MarkDisabled(
                            "service:" + serviceName,
                            label,
                            "Start=4 (Disabled)",
                            "HKLM\\" + path + "\\Start");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Accepts an int, which is how .NET returns REG_DWORD values, or a uint no larger than
        /// int.MaxValue; a uint of 3000000000, a long or a string returns false with value 0.
        /// </summary>
        internal static bool TryRegistryDword(object raw, out int value)
        {
            if (raw is int)
            {
                value = (int)raw;
                return true;
            }

            if (raw is uint && (uint)raw <= int.MaxValue)
            {
                value = (int)(uint)raw;
                return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Prefers the device Name. Otherwise it builds a fallback from the class and manufacturer;
        /// for example, PNPClass " Net " with no manufacturer gives "Net device", and no class at
        /// all gives "Unnamed device". The result is trimmed and cut to 160 characters.
        /// </summary>
        private static string BuildDeviceDescription(ManagementBaseObject item)
        {
            string name = ReadString(item, "Name");
            if (!string.IsNullOrWhiteSpace(name))
            {
                return Limit(name, 160);
            }

            string pnpClass = ReadString(item, "PNPClass");
            string manufacturer = ReadString(item, "Manufacturer");
            string fallback = string.IsNullOrWhiteSpace(pnpClass)
                ? "Unnamed device"
                : pnpClass.Trim() + " device";
            if (!string.IsNullOrWhiteSpace(manufacturer))
            {
                fallback = fallback + " (" + manufacturer.Trim() + ")";
            }
            return Limit(fallback, 160);
        }

        /// <summary>
        /// Returns null when the property is missing or inaccessible, because the indexer's
        /// exception is caught.
        /// </summary>
        private static string ReadString(ManagementBaseObject item, string property)
        {
            try
            {
                object value = item[property];
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null both for a null property and for a value that cannot be converted to uint,
        /// for example a negative number.
        /// </summary>
        private static uint? ReadUInt(ManagementBaseObject item, string property)
        {
            try
            {
                object value = item[property];
                return value == null ? (uint?)null : Convert.ToUInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Null or whitespace-only input becomes an empty string; truncation counts UTF-16 code
        /// units.
        /// </summary>
        private static string Limit(string value, int maximum)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string text = value.Trim();
            return text.Length <= maximum ? text : text.Substring(0, maximum);
        }
    }

    internal sealed class SystemDriveObservation
    {
        public bool Readable { get; set; }
        public string Root { get; set; }
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }

        /// <summary>
        /// Leaves Root null and both byte counts 0.
        /// </summary>
        public static SystemDriveObservation Unreadable()
        {
            return new SystemDriveObservation { Readable = false };
        }
    }

    internal sealed class RestartObservation
    {
        /// <summary>
        /// Counts the registry locations that could be opened without an exception, at most three.
        /// </summary>
        public int SourcesRead { get; set; }
        public bool MarkerPresent { get; set; }
        public string MarkerSource { get; set; }

        /// <summary>
        /// Same state as a new instance: zero sources read and no marker.
        /// </summary>
        public static RestartObservation Unreadable()
        {
            return new RestartObservation();
        }
    }

    internal sealed class DeviceObservation
    {
        public DeviceObservation()
        {
            Problems = new List<DeviceProblemObservation>();
        }

        public bool Readable { get; set; }
        public int TotalProblems { get; set; }
        /// <summary>
        /// True when any counted problem has a code other than 28.
        /// </summary>
        public bool HasNonMissingDriverProblem { get; set; }
        public List<DeviceProblemObservation> Problems { get; private set; }

        /// <summary>
        /// Same as the constructor's default apart from being stated explicitly; Problems is still
        /// an empty list.
        /// </summary>
        public static DeviceObservation Unreadable()
        {
            return new DeviceObservation { Readable = false };
        }
    }

    internal sealed class DeviceProblemObservation
    {
        public string DisplayName { get; set; }
        public uint ProblemCode { get; set; }
    }

    internal sealed class UpdateConfigurationObservation
    {
        /// <summary>
        /// Two policy values plus four service Start values.
        /// </summary>
        internal const int RequiredSourceCount = 6;

        public UpdateConfigurationObservation()
        {
            ExpectedSources = RequiredSourceCount;
            DisabledEvidence = new List<EssentialEvidence>();
            DisabledComponentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public int ExpectedSources { get; private set; }
        public int ReadableSources { get; set; }
        public List<EssentialEvidence> DisabledEvidence { get; private set; }
        /// <summary>
        /// Case-insensitive, so repeated keys differing only in case collapse to one entry.
        /// </summary>
        public HashSet<string> DisabledComponentKeys { get; private set; }

        /// <summary>
        /// The key set removes duplicates, but every call appends an evidence entry.
        /// </summary>
        public void MarkDisabled(string componentKey, string label, string value, string source)
        {
            DisabledComponentKeys.Add(componentKey);
            DisabledEvidence.Add(new EssentialEvidence
            {
                label = label,
                value = value,
                source = source,
            });
        }

        /// <summary>
        /// Starts with ReadableSources 0 against ExpectedSources 6 and no disabled evidence.
        /// </summary>
        public static UpdateConfigurationObservation Unreadable()
        {
            return new UpdateConfigurationObservation();
        }

    }

    /// <summary>
    /// Holds one DeviceObservation in a settable property.
    /// </summary>
    internal sealed class DeviceCollectionHolder
    {
        public DeviceObservation Result { get; set; }
    }
}
