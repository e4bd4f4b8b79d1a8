/*
 * Turns a FastStartupSnapshot into a fast_startup EssentialCheckResult. A snapshot that is
 * missing, unreadable or lacks an Enabled value becomes could_not_check with information severity.
 * Enabled and disabled settings are both reported as healthy, because the check describes the
 * configuration rather than judging it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lordalix.PcDiagnostics.Engine {
    internal static class FastStartupRule {
        internal static EssentialCheckResult Evaluate(DateTime observedAtUtc, FastStartupSnapshot snapshot) {
            string timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            // Past this point Enabled has a value, which lets Evidence read Enabled.Value without
            // its own check.
            if (snapshot == null || !snapshot.Readable || !snapshot.Enabled.HasValue) {
                return Result(timestamp, "could_not_check", "information", "unknown", "Fast Startup could not be checked", "The available Registry evidence was not sufficient for a safe conclusion.", snapshot == null ? "No Fast Startup observation was returned." : snapshot.Limitation, "No configuration change is recommended from incomplete evidence.", new List<EssentialEvidence> { new EssentialEvidence { label="Evidence availability", value="Unknown", source="Read-only HiberbootEnabled Registry value" } });
            }
            // The summary depends on ValuePresent, so an assumed default is worded differently
            // from a value that was actually read.
            if (snapshot.Enabled.Value) return Result(timestamp, "healthy", "healthy", "confirmed", "Fast Startup is enabled", snapshot.ValuePresent ? "Windows reports that Fast Startup is enabled. This is information, not a fault." : "The value was absent and Windows' documented default is enabled. This is information, not a fault.", "Fast Startup changes shutdown/startup behaviour; this check does not measure boot time or diagnose a fault.", "No configuration change is recommended from this check alone.", Evidence(snapshot));
            return Result(timestamp, "healthy", "healthy", "confirmed", "Fast Startup is disabled", "Windows reports that Fast Startup is disabled by configuration. This is information, not a fault.", "This check does not judge whether the chosen startup policy is appropriate for this PC.", "No configuration change is recommended from this check alone.", Evidence(snapshot));
        }

        /// <summary>
        /// Called only after Evaluate has confirmed that Enabled has a value.
        /// </summary>
        private static List<EssentialEvidence> Evidence(FastStartupSnapshot snapshot) {
            return new List<EssentialEvidence> {
                new EssentialEvidence { label="Fast Startup", value=snapshot.Enabled.Value ? "Enabled" : "Disabled", source="Read-only HiberbootEnabled Registry value" }
            };
        }

        /// <summary>
        /// Fixes id to fast_startup and area to windows for every result.
        /// </summary>
        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, List<EssentialEvidence> evidence) {
            return new EssentialCheckResult { id="fast_startup", area="windows", outcome=outcome, severity=severity, confidence=confidence, title=title, summary=summary, limitation=limitation, recommendedAction=action, observedAtUtc=timestamp, evidence=evidence };
        }
    }
}
