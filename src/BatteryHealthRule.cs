/*
 * Turns a BatteryHealthSnapshot into a battery_health EssentialCheckResult by estimating wear from
 * design versus full-charge capacity. Missing or unreadable snapshots and unusable capacity values
 * go through Gap as could_not_check, a snapshot with no battery gets its own could_not_check
 * result, and a usable pair is graded against a 30% wear threshold. Result fills in the fixed id
 * and area, so every outcome shares them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lordalix.PcDiagnostics.Engine {
    internal static class BatteryHealthRule {
        internal static EssentialCheckResult Evaluate(DateTime observedAtUtc, BatteryHealthSnapshot snapshot) {
            // The time is converted to UTC and written in round-trip "o" format with the invariant
            // culture, so the text does not depend on local settings.
            string timestamp = observedAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            if (snapshot == null || !snapshot.Readable) return Gap(timestamp, "Battery capacity could not be checked", snapshot == null ? "No battery observation was returned." : snapshot.Limitation);
            // No battery is kept apart from unreadable: confidence is confirmed and the evidence
            // shows zero records.
            if (!snapshot.Present) {
                return new EssentialCheckResult {
                    id="battery_health", area="power", outcome="could_not_check", severity="low", confidence="confirmed",
                    title="No battery was reported", summary="Windows reported no battery record for this computer.",
                    limitation="Battery wear cannot be assessed on a system without a reported battery.", recommendedAction="No action is recommended from this check alone.",
                    observedAtUtc=timestamp, evidence=new List<EssentialEvidence> { new EssentialEvidence { label="Battery records", value="0", source="Read-only Win32_Battery inventory" } }
                };
            }
            long? design = snapshot.DesignCapacityMwh;
            long? full = snapshot.FullChargeCapacityMwh;
            // Wear is computed only when both values are positive and full-charge does not exceed
            // design; a full-charge of 52000 against a design of 50000 counts as contradictory
            // instead of giving negative wear.
            if (!design.HasValue || !full.HasValue || design.Value <= 0L || full.Value <= 0L || full.Value > design.Value) {
                return Gap(timestamp, "Battery health could not be determined", "Battery capacity values were missing or contradictory; no wear estimate was made.");
            }
            // Example: design 50000 and full-charge 38000 give (1 - 0.76) * 100 = 24.0%, while
            // full-charge 34000 gives 32.0%.
            double wear = (1.0 - (double)full.Value / design.Value) * 100.0;
            List<EssentialEvidence> evidence = new List<EssentialEvidence> {
                new EssentialEvidence { label="Design capacity", value=design.Value.ToString(CultureInfo.InvariantCulture)+" mWh", source="Read-only Win32_Battery.DesignCapacity" },
                new EssentialEvidence { label="Full-charge capacity", value=full.Value.ToString(CultureInfo.InvariantCulture)+" mWh", source="Read-only Win32_Battery.FullChargeCapacity" },
                new EssentialEvidence { label="Estimated wear", value=wear.ToString("0.0", CultureInfo.InvariantCulture)+"%", source="Bounded comparison of the two reported capacities" }
            };
            // At or above 30% wear the outcome is attention with medium severity, so 32.0% lands
            // here and 24.0% falls through to the healthy result.
            if (wear >= 30.0) return Result(timestamp, "attention", "medium", "confirmed", "Battery capacity is materially below its design value", "The reported full-charge capacity is at least 30% below design capacity.", "This is an estimate from firmware-reported capacities, not a physical battery test.", "Consider checking battery replacement options manually.", evidence);
            return Result(timestamp, "healthy", "healthy", "confirmed", "Battery capacity is within the expected range", "The reported full-charge capacity is less than 30% below design capacity.", "This is an estimate from firmware-reported capacities, not a physical battery test.", "No action is recommended from this check alone.", evidence);
        }

        /// <summary>
        /// Every could_not_check path through here shares low severity, unknown confidence and a
        /// single Unknown coverage evidence entry.
        /// </summary>
        private static EssentialCheckResult Gap(string timestamp, string title, string limitation) {
            return Result(timestamp, "could_not_check", "low", "unknown", title, "The available evidence was not sufficient for a safe battery-health conclusion.", limitation, "No battery action is recommended from incomplete evidence.", new List<EssentialEvidence> { new EssentialEvidence { label="Coverage", value="Unknown", source="Read-only Win32_Battery inventory" } });
        }

        private static EssentialCheckResult Result(string timestamp, string outcome, string severity, string confidence, string title, string summary, string limitation, string action, List<EssentialEvidence> evidence) {
            return new EssentialCheckResult { id="battery_health", area="power", outcome=outcome, severity=severity, confidence=confidence, title=title, summary=summary, limitation=limitation, recommendedAction=action, observedAtUtc=timestamp, evidence=evidence };
        }
    }
}
