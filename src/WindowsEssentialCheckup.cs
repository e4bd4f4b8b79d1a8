/*
 * Plain data holders for an essential checkup report. A result carries check counters and a list
 * of per-check results, each check carries descriptive strings and a list of label, value and
 * source evidence entries, and both constructors create their lists empty so callers can add
 * entries without a null check.
 */
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace Lordalix.PcDiagnostics.Engine
{
    /// <summary>
    /// The counters are independent settable properties; nothing here derives them from the
    /// contents of checks.
    /// </summary>
    internal sealed class EssentialCheckupResult
    {
        public EssentialCheckupResult()
        {
            checks = new List<EssentialCheckResult>();
        }

        public int totalChecks { get; set; }
        public int completedChecks { get; set; }
        public int healthy { get; set; }
        public int needsAttention { get; set; }
        public int couldNotCheck { get; set; }
        public List<EssentialCheckResult> checks { get; set; }
    }

    internal sealed class EssentialCheckResult
    {
        public EssentialCheckResult()
        {
            evidence = new List<EssentialEvidence>();
        }

        public string id { get; set; }
        public string area { get; set; }
        public string outcome { get; set; }
        public string severity { get; set; }
        public string confidence { get; set; }
        public string title { get; set; }
        public string summary { get; set; }
        public string limitation { get; set; }
        public string recommendedAction { get; set; }
        /// <summary>
        /// Kept as a string, so the timestamp format is whatever the code filling it chooses.
        /// </summary>
        public string observedAtUtc { get; set; }
        public List<EssentialEvidence> evidence { get; set; }
    }

    internal sealed class EssentialEvidence
    {
        /// <summary>
        /// UpdateConfigurationObservation.MarkDisabled builds these entries when an update
        /// component is found disabled.
        /// </summary>
        public string label { get; set; }
        public string value { get; set; }
        public string source { get; set; }
    }
}
