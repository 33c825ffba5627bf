using System;
using System.Collections.Generic;
using System.Linq;

namespace ThermoFinniganInclusionListExport
{
    /// <summary>
    /// One m/z with its retention-time window in minutes.
    /// </summary>
    public class InclusionListLine
    {
        public double MZ { get; set; }
        public string MzText { get; set; }
        public double TimeMin { get; set; }
        public double TimeMax { get; set; }
    }

    public static class InclusionListLines
    {
        /// <summary>
        /// Widens each window by extraMinutes at both ends, then makes one line of the lines with
        /// the same MzText whose windows overlap, ordered by MZ, then start; lines of one MzText stay
        /// together.
        /// </summary>
        public static IEnumerable<InclusionListLine> CreatedMerged(this IEnumerable<InclusionListLine> lines, double extraMinutes)
        {
            var merged = new List<InclusionListLine>();
            foreach (var sameMz in lines.GroupBy(l => l.MzText).OrderBy(g => g.Min(l => l.MZ)))
            {
                InclusionListLine current = null;
                foreach (var line in sameMz.OrderBy(l => l.TimeMin))
                {
                    var timeMin = line.TimeMin - extraMinutes;
                    var timeMax = line.TimeMax + extraMinutes;
                    if (current != null && timeMin <= current.TimeMax)
                    {
                        current.TimeMax = Math.Max(current.TimeMax, timeMax);
                    }
                    else
                    {
                        current = new InclusionListLine { MZ = line.MZ, MzText = line.MzText, TimeMin = timeMin, TimeMax = timeMax };
                        merged.Add(current);
                    }
                }
            }
            return merged;
        }
    }
}
