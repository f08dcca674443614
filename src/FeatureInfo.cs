/*
 * Holds one licensed feature's counters and validity window, where ValidUpToDate is in Unix
 * seconds and zero means no expiry. ValidToDateDisplay and ValidToDateTime each convert that value
 * from the UTC epoch to local time on every read. Both colour properties read ValidToDateTime and
 * compare it with DateTime.Now, so their result changes as time passes without any property being
 * set.
 */
using System;

namespace WELBETOR.Activation {
    public class FeatureInfo {
        public int Number {
            get; set;
        }

        public string Name {
            get; set;
        }

        public int MaxRunCounter {
            get; set;
        }

        public int CurrentRunCounterValue {
            get; set;
        }

        public long ValidFromDate {
            get; set;
        }

        public long ValidUpToDate {
            get; set;
        }

        public long RestOfLifeTime {
            get; set;
        }

        public string ValidToDateDisplay {
            get {
                // A zero end date shows the unlimited text. A value outside the range DateTime can
                // hold makes AddSeconds throw, and the catch shows the same text instead of
                // failing the binding.
                if (ValidUpToDate == 0) {
                    return Loc.UnlimitedValidity;
                }
                try {
                    // Example: ValidUpToDate 86400 gives 1970-01-02 00:00 UTC. ToLocalTime can
                    // move that to the previous evening west of UTC, so the printed day depends on
                    // the machine's time zone.
                    DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    dateTime = dateTime.AddSeconds(ValidUpToDate);
                    DateTime localDateTime = dateTime.ToLocalTime();
                    return localDateTime.ToString("yyyy-MM-dd");
                } catch {
                    return Loc.UnlimitedValidity;
                }
            }
        }

        /// <summary>
        /// Number 7 gives "# 7".
        /// </summary>
        public string NumberToolTip => $"# {Number}";

        /// <summary><see cref="ValidUpToDate"/> as local DateTime, null if unlimited or out of range.</summary>
        public DateTime? ValidToDateTime {
            get {
                if (ValidUpToDate == 0) {
                    return null;
                }
                try {
                    DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    dateTime = dateTime.AddSeconds(ValidUpToDate);
                    return dateTime.ToLocalTime();
                } catch {
                    return null;
                }
            }
        }

        /// <summary>Hex color by expiry proximity: red if expired, amber within 30 days, else neutral #666.</summary>
        public string ValidToDateColor {
            get {
                // A null here covers both an unlimited date and one that failed to convert, so
                // both get the neutral colour.
                DateTime? validToDate = ValidToDateTime;
                if (!validToDate.HasValue) {
                    return "#666";
                }
                DateTime now = DateTime.Now;
                // TotalDays is fractional. An expiry 12 hours away gives 0.5 and falls in the
                // 30-day band. One second past expiry gives a small negative value, which counts
                // as expired. Exactly 30.0 still takes the second branch.
                double daysUntilExpiry = (validToDate.Value - now).TotalDays;
                if (daysUntilExpiry < 0) {
                    return "#D32F2F";
                }
                if (daysUntilExpiry <= 30) {
                    return "#F57C00";
                }
                return "#666";
            }
        }

        /// <summary>
        /// Hex background color for expiry banner: red tint if expired, amber tint within 30 days, transparent otherwise.
        /// Companion to <see cref="ValidToDateColor"/> so foreground and background always agree.
        /// </summary>
        public string ValidToDateBackgroundColor {
            get {
                DateTime? validToDate = ValidToDateTime;
                if (!validToDate.HasValue) {
                    return "Transparent";
                }
                DateTime now = DateTime.Now;
                // These thresholds mirror ValidToDateColor. Changing one getter without the other
                // lets the tint and the text colour fall into different bands.
                double daysUntilExpiry = (validToDate.Value - now).TotalDays;
                if (daysUntilExpiry < 0) {
                    return "#FFEBEE";
                }
                if (daysUntilExpiry <= 30) {
                    return "#FFF3E0";
                }
                return "Transparent";
            }
        }
    }
}
