/*
 * Wraps the XRAWFILE2 COM library behind IRawFileReader and is the second library
 * FindAComRegisterdRawFileLibrary tries, used when MSFileReader cannot be created or cannot open
 * the file. Its methods mirror ThermoMsRawFileReader: each seeds a local, passes it by ref, and
 * returns what the library wrote.
 */
using System.IO;
using System;
using WcfRawDataReaderService;
using XRAWFILE2Lib;

namespace ThermoRawFileReaderService
{
    class XcaliburRawFileReader : IRawFileReader
    {
        private readonly XRawfile rawFile;
        /// <summary>
        /// A COMException or FileNotFoundException from creating the COM object or opening the file
        /// is caught by the factory, which then reports that no reader library is available.
        /// </summary>
        public XcaliburRawFileReader(FileSystemInfo file)
        {
            rawFile = new XRawfileClass();
            rawFile.Open(file.FullName);
        }

        public int GetNumberOfControllers()
        {
            int numberOfControllers = 0;
            rawFile.GetNumberOfControllers(ref numberOfControllers);
            return numberOfControllers;
        }

        public void SetCurrentController(int msDetector, int controllerNumber)
        {
            rawFile.SetCurrentController(msDetector, controllerNumber);
        }

        public int GetLastSpectrumNumber()
        {
            int lastSpectrum = 0;
            rawFile.GetLastSpectrumNumber(ref lastSpectrum);
            return lastSpectrum;
        }

        public int GetFirstSpectrumNumber()
        {
            // The -1 seed lets InitialiseFile detect a file with no spectra.
            int firstSpectrum = -1;
            rawFile.GetFirstSpectrumNumber(ref firstSpectrum);
            return firstSpectrum;
        }

        public double[,] GetMassListFromScanNum(int scanNumber)
        {
            double peakOptions = 0.0;
            object peaks = null;
            object intensities = null;
            int peakListCount = 0;
            rawFile.GetMassListFromScanNum(
                ref scanNumber,
                null,
                0,
                0,
                0,
                0,
                ref peakOptions,
                ref peaks,
                ref intensities,
                ref peakListCount);
            // The peaks object comes back as a two-row array, m/z then intensity; a null peaks
            // object comes back as null and that scan is skipped.
            return (double[,])peaks;
        }

        public TimeSpan RtFromScanNum(int currentSpectrum)
        {
            double tempRetentionTime = 0.0;
            rawFile.RTFromScanNum(currentSpectrum, ref tempRetentionTime);
            return TimeSpan.FromMinutes(tempRetentionTime);
        }

        public string GetFilterForScanNum(int currentSpectrum)
        {
            string filterLine = null;
            rawFile.GetFilterForScanNum(currentSpectrum, ref filterLine);
            return filterLine;
        }

        /// <summary>
        /// There is no precursor lookup here, so the m/z parsed from the filter line is always
        /// used.
        /// </summary>
        public double GetPrecursorMassForScanNum(int currentSpectrum, double fallback)
        {
            return fallback;
        }

        public void Close()
        {
            if(rawFile != null) { rawFile.Close(); }
        }

        /// <summary>
        /// Zero controllers yield the missing-library message with install instructions and a help
        /// link, unlike the invalid-file message from ThermoMsRawFileReader.
        /// </summary>
        public ConversionDetailsMessage NoControllersMessage
        {
            get
            {
                var uri = new Uri("faq://vendor.example/ThermoMSFileReaderInstall");
                return new ConversionDetailsMessage(Properties.Resources.NoReaderLibrariesFound,
                    Tuple.Create(uri, Properties.Resources.InstallReaderLibraries));
            }
        }
    }
}
