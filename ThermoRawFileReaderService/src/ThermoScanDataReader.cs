/*
 * Reads MS and MS/MS scans from a Thermo raw file, one at a time, as RemoteSideScanData.
 * Construction picks the first COM library that can open the file, selects the MS controller,
 * checks the spectrum range, and decides once whether full or zoom scans count as MS. MoveNext
 * then walks the range in order: it parses each filter line with ThermoScanFilter, skips other
 * scan types, and builds a scan whose peaks rise in m/z. Warnings collect until ClearWarnings,
 * while errors surface as ConversionErrorException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Globalization;
using System.IO;
using Nonlinear.RawDataReader.Interfaces;
using WcfRawDataReaderService;

namespace ThermoRawFileReaderService
{
    public class ThermoScanDataReader : IThermoScanDataReader
    {
        private const int msDetector = 0; //MS "detector"

        private int lastSpectrum;
        private int firstSpectrum;
        private readonly IRawFileReader rawFile;
        /// <summary>
        /// MS when any full MS scan exists, otherwise MSZoom; Msms scans are accepted either way.
        /// </summary>
        private ThermoScanType validMsScanType;

        /// <summary>
        /// Zero-based index into the spectrum range, advanced past every scan MoveNext visits,
        /// including skipped and failed ones.
        /// </summary>
        private int currentScanNumber;
        /// <summary>
        /// Consulted only for the decimal separator in CheckForXcaliburCommaForDecimalBug.
        /// </summary>
        private readonly CultureInfo culture;
        private readonly List<ConversionDetailsMessage> warnings = new List<ConversionDetailsMessage>();

        public ThermoScanDataReader(FileSystemInfo file) : this(FindAComRegisterdRawFileLibrary(file), CultureInfo.CurrentCulture) {}

        /// <summary>
        /// Opens and validates at once; on failure the raw file is closed before the exception
        /// leaves the constructor.
        /// </summary>
        public ThermoScanDataReader(IRawFileReader rawFileReader, CultureInfo culture)
        {
            rawFile = rawFileReader;
            this.culture = culture;
            InitialiseFile();
        }

        /// <summary>
        /// Set once and never reset, not even by ClearWarnings, so the skipped-pair warning appears
        /// at most once per reader.
        /// </summary>
        private bool hasWarnedAboutSkippedPairs;
        public IEnumerable<ConversionDetailsMessage> Warnings { get { return warnings; } }
        public void ClearWarnings()
        {
            warnings.Clear();
        }
        /// <summary>
        /// Tries ThermoMsRawFileReader, then XcaliburRawFileReader, keeping the first that
        /// constructs without COMException or FileNotFoundException; other exceptions propagate.
        /// </summary>
        private static IRawFileReader FindAComRegisterdRawFileLibrary(FileSystemInfo file)
        {
            if(!file.Exists)
            {
                var message = string.Format(CultureInfo.CurrentCulture, "Could not find file '{0}'", file.FullName);
                throw new InvalidOperationException(message);
            }

            var creators = new List<Func<FileSystemInfo, IRawFileReader>>
                           {
                               f => new ThermoMsRawFileReader(f),
                               f => new XcaliburRawFileReader(f),
                           };

            var e = creators.GetEnumerator();
            IRawFileReader result = null;
            while (result == null && e.MoveNext()) 
            {
                try
                {
                    result = e.Current(file);
                }
                catch (COMException) { }
                catch (FileNotFoundException) { }
            }
            // Neither library opened the file, so the error carries install instructions and a
            // help link.
            if(result == null)
            {
                var uri = new Uri("faq://vendor.example/ThermoMSFileReaderInstall");
                throw new ConversionErrorException(new ConversionDetailsMessage(Properties.Resources.NoReaderLibrariesFound,
                    Tuple.Create(uri, Properties.Resources.InstallReaderLibraries)));
            }
            return result;
        }

        private void InitialiseFile()
        {
            try
            {
                var numberOfControllers = rawFile.GetNumberOfControllers();
                // A file without controllers, or one that reports a negative count, is invalid.
                if(numberOfControllers <= 0)
                {
                    throw new ConversionErrorException(rawFile.NoControllersMessage);
                }
                // Selects controller number 1 of the MS detector type before any spectrum query.
                rawFile.SetCurrentController(msDetector, 1);
                lastSpectrum = rawFile.GetLastSpectrumNumber();
                firstSpectrum = rawFile.GetFirstSpectrumNumber();
                if(firstSpectrum < 0)
                {
                    throw new InvalidOperationException("No MS spectra found in file.");
                }
                // Reads filter lines up to the first full MS scan, so a file with only zoom scans
                // is read end to end here.
                validMsScanType = AreThereNonZoomMsScans() ? ThermoScanType.MS : ThermoScanType.MSZoom;
            }
            catch(Exception)
            {
                Close();
                throw;
            }
        }

        private bool AreThereNonZoomMsScans()
        {
            for(var scanNumber = firstSpectrum; scanNumber <= lastSpectrum; scanNumber++)
            {
                var scanFilter = GetScanType(scanNumber);
                if(scanFilter.ScanType == ThermoScanType.MS)
                {
                    return true;
                }
            }
            return false;
        }

        public int ScanLineCount
        {
            // Inclusive range: first 1 and last 10 give 10.
            get { return (lastSpectrum - firstSpectrum) + 1; }
        }

        private int SpectrumNumber(int scanNumber)
        {
            // Maps the zero-based index to a spectrum number: with firstSpectrum 1, index 0 is
            // spectrum 1.
            return scanNumber + firstSpectrum;
        }

        /// <summary>
        /// Skipped is true when the scan type is rejected or no peak list came back, and Scan is
        /// then null.
        /// </summary>
        private class LoadedScan
        {
            public ISingleBinScan Scan;
            public bool Skipped;
        }

        public RemoteSideScanData Current { get; private set; }

        public bool MoveNext()
        {
            try
            {
                LoadedScan scan;
                do
                {
                    // Skipped scans advance the index inside the loop, and the finally block
                    // advances past the returned one: starting at 0 with index 0 skipped and index
                    // 1 read, the index ends at 2. The finally also runs on exceptions, so a
                    // failing scan is not retried.
                    if(currentScanNumber >= ScanLineCount) { return false; }
                    scan = CreateScanLine();
                    if(scan.Skipped) { currentScanNumber++; }
                } while(scan.Skipped);
            
                Current = new RemoteSideScanData(scan.Scan);
            }
            finally
            {
                currentScanNumber++;
            }
            return true;
        }

        private LoadedScan CreateScanLine()
        {
            var currentSpectrum = SpectrumNumber(currentScanNumber);
            var scanFilter = GetScanType(currentSpectrum);
            // Any type other than Msms and the chosen MS type, Invalid included, is skipped before
            // peaks are loaded.
            if ((scanFilter.ScanType != ThermoScanType.Msms) && (scanFilter.ScanType != validMsScanType)) { return new LoadedScan { Scan = null, Skipped = true}; }

            var peakList = rawFile.GetMassListFromScanNum(currentSpectrum);
            var retentionTime = rawFile.RtFromScanNum(currentSpectrum);
            // The filter's precursor m/z is the fallback when the library gives none.
            var precursorMass = rawFile.GetPrecursorMassForScanNum(currentSpectrum, scanFilter.PrecursorMz);
            var result = CreateTrace(peakList, retentionTime, currentSpectrum, precursorMass, scanFilter);
            return new LoadedScan { Scan = result, Skipped = (result == null) };
        }

        private ThermoScanFilter GetScanType(int currentSpectrum)
        {
            var filterLine = rawFile.GetFilterForScanNum(currentSpectrum);
            return ThermoScanFilter.Parse(filterLine);
        }

        private ISingleBinScan CreateTrace(double[,] peakList, TimeSpan retentionTime, int scanNumber, double precursorMass, ThermoScanFilter filter)
        {
            if(peakList == null) { return null; }
            // Columns are peaks; row 0 is m/z and row 1 is intensity.
            var columns = peakList.GetLength(1);
            var masses = new List<float>(columns);
            var intensities = new List<float>(columns);
            float? last = null;
            for(var i = 0; i < columns; i++)
            {
                var nextMz = (float)peakList[0, i];
                var nextIntensity = (float)peakList[1, i];

                if (CheckForXcaliburCommaForDecimalBug(nextMz, last))
                {
                    var uri = new Uri("faq://vendor.example/ThermoDecimalCommaError");
                    throw new ConversionErrorException(new ConversionDetailsMessage(
                        Properties.Resources.CanNotReadWithDecimalComma,
                        Tuple.Create(uri, Properties.Resources.MoreDetailsElipses)));
                }

                // Kept m/z values strictly rise: a repeat keeps the smaller intensity and a lower
                // m/z is dropped. For m/z 100, 100, 99, 101 with intensities 5, 3, 7, 2, the
                // result is 100 with 3 and 101 with 2, plus one warning.
                if((last == null) || (nextMz > last))
                {
                    masses.Add(nextMz);
                    intensities.Add(nextIntensity);
                    last = nextMz;
                }
                else if (nextMz == last)
                {
                    intensities[intensities.Count - 1] = Math.Min(intensities[intensities.Count - 1], nextIntensity);
                    last = nextMz;
                }
                else if (!hasWarnedAboutSkippedPairs)
                {
                    warnings.Add(new ConversionDetailsMessage("Some m/z-intensity pairs were skipped because the m/z values were lower than preceding pairs."));
                    hasWarnedAboutSkippedPairs = true;
                }
            }

            IScanDescription scanDescription;
            if (filter.ScanType == ThermoScanType.Msms)
            {
                // ScanLineCount counts the whole spectrum range, skipped scans included.
                scanDescription = ScanDescription.MsmsScanDescription(retentionTime, scanNumber, filter.IndicatedDataType, filter.IonizationMode, precursorMass, ScanLineCount);
            }
            else
            {
                scanDescription = ScanDescription.MsScanDescription(retentionTime, scanNumber, filter.IndicatedDataType, filter.IonizationMode, ScanLineCount);
            }

            return new SingleBinScan(masses.ToArray(), intensities.ToArray(), scanDescription);
        }

        private bool CheckForXcaliburCommaForDecimalBug(float next, float? last)
        {
            // A zero m/z right after a positive one stops conversion with the decimal-comma
            // message when the culture's separator is not "."; under a "." culture such a zero is
            // dropped as out of order.
            return next == 0 && last > 0 && (culture.NumberFormat.NumberDecimalSeparator != ".");
        }

        public void Close()
        {
            if(rawFile != null) {rawFile.Close();}
        }
    }
}
