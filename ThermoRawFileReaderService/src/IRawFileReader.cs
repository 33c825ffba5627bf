/*
 * Abstraction over the two Thermo COM raw-file libraries, letting ThermoScanDataReader read
 * spectra, retention times and filter lines by spectrum number through whichever library opened
 * the file.
 */
using System;
using WcfRawDataReaderService;

namespace ThermoRawFileReaderService
{
    public interface IRawFileReader
    {
        int GetNumberOfControllers();
        void SetCurrentController(int msDetector, int controllerNumber);
        int GetLastSpectrumNumber();
        int GetFirstSpectrumNumber();
        double[,] GetMassListFromScanNum(int scanNumber);
        TimeSpan RtFromScanNum(int currentSpectrum);
        string GetFilterForScanNum(int currentSpectrum);
        /// <summary>
        /// Returns fallback when the library has no precursor lookup.
        /// </summary>
        double GetPrecursorMassForScanNum(int scanNumber, double fallback);
        void Close();
        /// <summary>
        /// Error shown when the file reports no controllers.
        /// </summary>
        ConversionDetailsMessage NoControllersMessage { get; }
    }
}
