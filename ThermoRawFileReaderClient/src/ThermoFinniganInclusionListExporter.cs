/*
 * Writes an inclusion list as ASCII lines of tab-separated m/z and retention-time window in
 * minutes. The MEF-exported overload first asks for extra retention time in a dialog and then
 * calls the overload that writes. That overload builds an InclusionListLine for each peak through
 * CreateLine, merges the lines with CreatedMerged using the extra minutes, and formats them in
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MsmsImportExport;
using ThermoFinniganInclusionListExport;

namespace ThermoRawFileReaderClient
{
    public static class ThermoFinniganInclusionListExporter
    {
        [Export("Nonlinear.Rothbury.Lcms.InclusionListWriter")]
        [ExportMetadata("Name", "Thermo Finnigan inclusion list")]
        [ExportMetadata("FileFilter", "Thermo Finnigan inclusion list files (*.txt)|*.txt")]
        public static void Export(IEnumerable<IDictionary<string, object>> peaks, Stream stream)
        {
            using (var view = new IncreaseRetentionTimeWindow()) {
                // The dialog result is not checked; ExtraRetentionTime is read whatever the user
                // chose.
                view.ShowDialog();
                Export(peaks, stream, view.ExtraRetentionTime);
            }
        }

        public static void Export(IEnumerable<IDictionary<string, object>> peaks, Stream stream, TimeSpan extraTime)
        {
            // The writer is not disposed, which leaves the caller's stream open; AutoFlush is off,
            // so the final Flush is what writes the buffered text.
            var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = false };
            var extraMinutes = extraTime.TotalMinutes;
            // "F" gives two decimals, so m/z 445.12 with a window from 3.5 to 4.25 minutes is
            // written as "445.12\t3.50\t4.25".
            foreach (var line in peaks.Select(CreateLine).CreatedMerged(extraMinutes))
                writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0}\t{1:F}\t{2:F}", line.MzText, line.TimeMin, line.TimeMax));
            writer.Flush();
        }

        private static InclusionListLine CreateLine(IDictionary<string, object> peak)
        {
            var retentionTimeTo = PeakToExportFormat.ChooseMaximumRetentionTime(peak).TotalMinutes;
            var retentionTimeFrom = PeakToExportFormat.ChooseMinimumRetentionTime(peak).TotalMinutes;
            var mzValue = peak.Get<double>("mz");
            // m/z text is formatted once here with two decimals in invariant culture, and the
            // writer prints it as given.
            var mzText = String.Format(CultureInfo.InvariantCulture, "{0:F}", mzValue);
            return new InclusionListLine { MZ = mzValue, TimeMax = retentionTimeTo, TimeMin = retentionTimeFrom, MzText = mzText };
        }
    }
}
