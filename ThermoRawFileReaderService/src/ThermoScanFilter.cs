/*
 * Parses a Thermo scan filter line, split on single spaces, into scan type, precursor m/z, profile
 * or centroid mode, and polarity. Parse finds the first token starting with MS or Q1MS and maps it
 * to a level, then refines it: MS/MS needs a readable precursor after the level token, and MS
 * depends on the token before it. Anything unrecognised leaves ScanType Invalid, which
 * ThermoScanDataReader skips.
 */
using System;
using System.Globalization;
using System.Linq;
using Nonlinear.RawDataReader.Interfaces;

namespace ThermoRawFileReaderService
{
    public class ThermoScanFilter
    {
        public ThermoScanType ScanType { get; private set; }
        public double PrecursorMz { get; private set; }
        public ProfiledOrCentroided IndicatedDataType { get; private set; }
        public Polarity IonizationMode { get; private set; }

        /// <summary>
        /// Defaults for a null line or one without an MS level token: Invalid type and unset data
        /// type.
        /// </summary>
        private ThermoScanFilter()
        {
            ScanType = ThermoScanType.Invalid;
            IndicatedDataType = ProfiledOrCentroided.UserManagedToolLeaveUnset;
        }

        public static ThermoScanFilter Parse(string filterLine)
        {
            var result = new ThermoScanFilter();
            if(filterLine == null) { return result; }
            var elements = filterLine.Split(' ');
            result.IndicatedDataType = FindScanDataType(elements);
            var msLevelIndex = FindMSLevelEntry(elements);
            // Returning early also leaves IonizationMode and PrecursorMz at their defaults.
            if (msLevelIndex == -1) { return result; }
            result.ScanType = ThermoScanFilter.ParseLevel(elements[msLevelIndex]);
            if (result.ScanType == ThermoScanType.Msms)
            {
                var precursorMz = ThermoScanFilter.ParsePrecursorMZ(elements, msLevelIndex + 1);
                if (precursorMz == 0)
                {
                    result.ScanType = ThermoScanType.Invalid;
                }
                else
                {
                    result.PrecursorMz = precursorMz;
                }
            }
            if(result.ScanType == ThermoScanType.MS && msLevelIndex > 0)
            {
                // When a token precedes the level, SRM makes the scan Invalid, Z makes it MSZoom,
                // and anything else keeps MS.
                result.ScanType = ThermoScanFilter.SpecificMsScanType(elements[msLevelIndex-1]);
            }
            result.IonizationMode = ParseIonizationMode(elements);

            return result;
        }

        private static Polarity ParseIonizationMode(string[] elements)
        {
            // Matches whole tokens only, so a sign inside another token does not count; "+" wins
            // if both appear.
            if (elements.Contains("+")) { return Polarity.Positive; }
            if (elements.Contains("-")) { return Polarity.Negative; }
            return Polarity.Neutral;
        }

        private static ProfiledOrCentroided FindScanDataType(string[] elements)
        {
            var result = ProfiledOrCentroided.UserManagedToolLeaveUnset;
            // "c" wins over "p" when both tokens appear.
            if (elements.Contains("c")) { result = ProfiledOrCentroided.Centroided; }
            else if (elements.Contains("p")) { result = ProfiledOrCentroided.Profiled; }
            return result;
        }

        private static ThermoScanType SpecificMsScanType(string element)
        {
            if(ThermoScanFilter.IgnoreCaseEqual(element, "SRM")) { return ThermoScanType.Invalid; }
            if(ThermoScanFilter.IgnoreCaseEqual(element, "Z")) { return ThermoScanType.MSZoom; }
            return ThermoScanType.MS;
        }

        private static double ParsePrecursorMZ(string[] elements, int index)
        {
            // Cuts at "@" and parses with the invariant culture, so the system culture has no
            // effect on the result.
            if(elements.Length <= index) { return 0; }
            var parsePrecursor = elements[index];
            var endIndex = parsePrecursor.IndexOf('@');
            if(endIndex == -1) { endIndex = parsePrecursor.Length; }
            try
            {
                return double.Parse(parsePrecursor.Substring(0, endIndex), CultureInfo.InvariantCulture);
            }
            catch(FormatException)
            {
                return 0;
            }
        }

        private static ThermoScanType ParseLevel(string msLevel)
        {
            var result = ThermoScanType.Invalid;
            // Matches the whole token, so ms3 or msx are found by FindMSLevelEntry but become
            // Invalid here; Q1MS counts as MS.
            if(ThermoScanFilter.IgnoreCaseEqual(msLevel, "MS")) { result = ThermoScanType.MS; }
            else if(ThermoScanFilter.IgnoreCaseEqual(msLevel, "MS2")) { result = ThermoScanType.Msms; }
            else if(ThermoScanFilter.IgnoreCaseEqual(msLevel, "Q1MS")) { result = ThermoScanType.MS; }
            return result;
        }

        private static int FindMSLevelEntry(string[] elements)
        {
            for(var i = 0; i < elements.Length; i++)
            {
                // Returns the first token starting with MS or Q1MS, in any case.
                if(elements[i].StartsWith("MS", StringComparison.OrdinalIgnoreCase) ||
                    elements[i].StartsWith("Q1MS", StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool IgnoreCaseEqual(string s1, string s2)
        {
            return string.Compare(s1, s2, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
