/*
 * Reads the Fast Startup setting from the HiberbootEnabled value under the local machine Power key
 * and reports it as a FastStartupSnapshot. Collect reads the registry directly, while
 * CreateSnapshot applies the same decisions to values supplied by the caller. An absent value is
 * reported as enabled, only DWORD 0 or 1 is accepted, and a failed read returns an unreadable
 * snapshot with a short reason.
 */
using System;
using System.Threading;
using Microsoft.Win32;

namespace Lordalix.PcDiagnostics.Engine {
    internal sealed class FastStartupSnapshot {
        public bool Readable { get; set; }
        public bool ValuePresent { get; set; }
        public bool? Enabled { get; set; }
        public string Limitation { get; set; }

        public static FastStartupSnapshot Unreadable(string limitation) {
            return new FastStartupSnapshot { Readable = false, Limitation = Limit(limitation) };
        }

        /// <summary>
        /// Blank text becomes a fixed fallback; other text is trimmed and capped at 256 characters.
        /// </summary>
        private static string Limit(string value) {
            if (String.IsNullOrWhiteSpace(value)) return "Fast Startup evidence was unavailable.";
            string trimmed = value.Trim();
            return trimmed.Length > 256 ? trimmed.Substring(0, 256) : trimmed;
        }
    }

    internal static class FastStartupCollector {
        private const string RegistryPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";

        internal static FastStartupSnapshot Collect(CancellationToken cancellationToken) {
            if (cancellationToken.IsCancellationRequested) {
                return FastStartupSnapshot.Unreadable("Fast Startup collection was cancelled.");
            }
            try {
                // Opened read-only; a null key means the path could not be opened and is reported
                // as unreadable.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath, false)) {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (key == null) return FastStartupSnapshot.Unreadable("The Fast Startup Registry key was unreadable.");
                    object value = key.GetValue("HiberbootEnabled", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    // A missing value is readable and counted as enabled, with ValuePresent false
                    // so the rule can say that the default was assumed.
                    if (value == null) return new FastStartupSnapshot { Readable = true, ValuePresent = false, Enabled = true };
                    int raw;
                    // Values other than 0 and 1, for example 2, are refused rather than guessed.
                    if (!WindowsEssentialEvidence.TryRegistryDword(value, out raw) || (raw != 0 && raw != 1)) {
                        return FastStartupSnapshot.Unreadable("The Fast Startup Registry value was not a recognised DWORD.");
                    }
                    return new FastStartupSnapshot { Readable = true, ValuePresent = true, Enabled = raw == 1 };
                }
            } catch (OperationCanceledException) {
                // A cancellation thrown after the key opens lands here and is reported as
                // cancelled, not as a read failure.
                return FastStartupSnapshot.Unreadable("Fast Startup collection was cancelled.");
            } catch (Exception) {
                return FastStartupSnapshot.Unreadable("The Fast Startup Registry value could not be read.");
            }
        }

        /// <summary>
        /// Applies the decisions of Collect to given inputs: keyReadable false is unreadable,
        /// valuePresent false means enabled by default, and value must convert to 0 or 1.
        /// </summary>
        internal static FastStartupSnapshot CreateSnapshot(bool keyReadable, bool valuePresent, object value) {
            if (!keyReadable) return FastStartupSnapshot.Unreadable("The Fast Startup Registry key was unreadable.");
            if (!valuePresent) return new FastStartupSnapshot { Readable = true, Enabled = true };
            int raw;
            if (!WindowsEssentialEvidence.TryRegistryDword(value, out raw) || (raw != 0 && raw != 1)) {
                return FastStartupSnapshot.Unreadable("The Fast Startup value was not a recognised DWORD.");
            }
            return new FastStartupSnapshot { Readable = true, ValuePresent = true, Enabled = raw == 1 };
        }
    }
}
