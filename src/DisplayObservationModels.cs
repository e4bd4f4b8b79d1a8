/*
 * Holds display-mode readings: each display's current and preferred size, and a snapshot that is
 * either readable with a list of displays or unreadable with a limitation.
 */
using System;
using System.Collections.Generic;

namespace Lordalix.PcDiagnostics.Engine {
    internal sealed class DisplayModeObservation {
        public uint CurrentWidth { get; set; }
        public uint CurrentHeight { get; set; }
        public uint PreferredWidth { get; set; }
        public uint PreferredHeight { get; set; }
        /// <summary>
        /// Null leaves the comparison undecided rather than forcing true or false.
        /// </summary>
        public bool? BelowPreferred { get; set; }
    }

    internal sealed class DisplayModeSnapshot {
        public bool Readable { get; set; }
        public string Limitation { get; set; }
        public List<DisplayModeObservation> Displays { get; internal set; }

        /// <summary>
        /// Displays starts empty so callers can add to it without a null check.
        /// </summary>
        public DisplayModeSnapshot() {
            Displays = new List<DisplayModeObservation>();
        }

        public static DisplayModeSnapshot Unreadable(string limitation) {
            return new DisplayModeSnapshot { Readable=false, Limitation=String.IsNullOrWhiteSpace(limitation) ? "Display mode evidence was unavailable." : limitation.Trim() };
        }
    }
}
