using System;
using System.Collections.Generic;

namespace MsmsImportExport
{
    /// <summary>
    /// Reads a peak as the host hands it over for export; its retention-time window is held as the
    /// TimeSpans "retentionTimeStart" and "retentionTimeEnd".
    /// </summary>
    public static class PeakToExportFormat
    {
        public static TimeSpan ChooseMinimumRetentionTime(IDictionary<string, object> peak)
        {
            var start = peak.Get<TimeSpan>("retentionTimeStart");
            var end = peak.Get<TimeSpan>("retentionTimeEnd");
            return start < end ? start : end;
        }

        public static TimeSpan ChooseMaximumRetentionTime(IDictionary<string, object> peak)
        {
            var start = peak.Get<TimeSpan>("retentionTimeStart");
            var end = peak.Get<TimeSpan>("retentionTimeEnd");
            return start > end ? start : end;
        }

        public static T Get<T>(this IDictionary<string, object> peak, string key)
        {
            return (T)peak[key];
        }
    }
}
