/*
 * Wraps the MSFileReader COM library behind IRawFileReader and is the first library
 * FindAComRegisterdRawFileLibrary tries. Each method seeds a local, passes it by ref to the COM
 * call and returns what the library wrote, so a value the library leaves unset comes back as the
 * seed. Only this reader asks the library for precursor masses, and only through IXRawfile4 when
 * the object supports it.
 */
using System;
using System.IO;
using MSFileReaderLib;
using WcfRawDataReaderService;

namespace ThermoRawFileReaderService
{
    class ThermoMsRawFileReader : IRawFileReader
    {
        private readonly IXRawfile rawFile;

        /// <summary>
        /// A COMException or FileNotFoundException thrown here is caught by
        /// FindAComRegisterdRawFileLibrary, which then tries the next library.
        /// </summary>
        public ThermoMsRawFileReader(FileSystemInfo file)
        {
            rawFile = new MSFileReader_XRawfileClass();
            rawFile.Open(file.FullName);
        }

        public int GetNumberOfControllers()
        {
            var numberOfControllers = 0;
            rawFile.GetNumberOfControllers(ref numberOfControllers);
            return numberOfControllers;
        }

        public void SetCurrentController(int msDetector, int controllerNumber)
        {
            rawFile.SetCurrentController(msDetector, controllerNumber);
        }

        public int GetLastSpectrumNumber()
        {
            var lastSpectrum = 0;
            rawFile.GetLastSpectrumNumber(ref lastSpectrum);
            return lastSpectrum;
        }

        public int GetFirstSpectrumNumber()
        {
            // The -1 seed matters: if the call leaves it unchanged, InitialiseFile rejects the
            // file with "No MS spectra found in file."
            var firstSpectrum = -1;
            rawFile.GetFirstSpectrumNumber(ref firstSpectrum);
            return firstSpectrum;
        }

        public double[,] GetMassListFromScanNum(int scanNumber)
        {
            var peakOptions = 0.0;
            object peaks = null;
            object intensities = null;
            var peakListCount = 0;
            rawFile.GetMassListFromScanNum(
                ref scanNumber,
                null,
                0,
                0,
                0,
                0,
                ref peakOptions,
                ref peaks, //will be [,]
                ref intensities,
                ref peakListCount);
            // Row 0 holds m/z and row 1 intensity, one column per peak, as CreateTrace reads it; a
            // null peaks object passes through as null and that scan is skipped.
            return (double[,])peaks;
        }

        public TimeSpan RtFromScanNum(int currentSpectrum)
        {
            var tempRetentionTime = 0.0;
            rawFile.RTFromScanNum(currentSpectrum, ref tempRetentionTime);
            return TimeSpan.FromMinutes(tempRetentionTime);
        }

        public string GetFilterForScanNum(int currentSpectrum)
        {
            string filterLine = null;
            rawFile.GetFilterForScanNum(currentSpectrum, ref filterLine);
            return filterLine;
        }

        public double GetPrecursorMassForScanNum(int currentSpectrum, double fallback)
        {
            // Without IXRawfile4, the caller's fallback (the m/z parsed from the filter line) is
            // returned unchanged.
            var rawFile4 = rawFile as IXRawfile4;
            if(rawFile4 != null)
            {
                var precursor = 0.0;
                const int firstPrecursor = 2;
                rawFile4.GetPrecursorMassForScanNum(currentSpectrum, firstPrecursor, ref precursor);
                return precursor;
            }
            return fallback;
        }

        public void Close()
        {
            if(rawFile != null) {rawFile.Close();}
        }
        public ConversionDetailsMessage NoControllersMessage { get { return new ConversionDetailsMessage(Properties.Resources.InvalidFile); } }
    }
}
