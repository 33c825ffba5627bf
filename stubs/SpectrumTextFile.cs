// Stand-in: the part shared by the stand-ins for the vendor's raw-file COM libraries
// (MSFileReaderLib, XRAWFILE2Lib), which no registry serves and which need Windows. It reads a plain
// text spectrum file instead of a .raw file: one spectrum a line, numbered from 1, tab-separated
// retention time in minutes, filter line, precursor m/z (0 where none), then the peaks as
// mz:intensity separated by spaces, numbers with '.'.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SpectrumTextFiles
{
    public interface ISpectrumTextFile
    {
        void Open(string fileName);
        void Close();
        void GetNumberOfControllers(ref int numberOfControllers);
        void SetCurrentController(int controllerType, int controllerNumber);
        void GetFirstSpectrumNumber(ref int firstSpectrum);
        void GetLastSpectrumNumber(ref int lastSpectrum);
        void GetMassListFromScanNum(ref int scanNumber, string filter, int intensityCutoffType, int intensityCutoffValue,
                                    int maxNumberOfPeaks, int centroidResult, ref double centroidPeakWidth,
                                    ref object massList, ref object peakFlags, ref int arraySize);
        void RTFromScanNum(int scanNumber, ref double retentionTime);
        void GetFilterForScanNum(int scanNumber, ref string filter);
    }

    public class SpectrumTextFile : ISpectrumTextFile
    {
        private class Spectrum
        {
            public double RetentionTime;
            public string Filter;
            public double PrecursorMz;
            public double[,] Peaks;
        }

        /// <summary>
        /// Null when the file does not follow the format.
        /// </summary>
        private Spectrum[] spectra;

        public void Open(string fileName)
        {
            try
            {
                spectra = File.ReadAllLines(fileName).Select(Parse).ToArray();
            }
            catch (FormatException)
            {
                spectra = null;
            }
        }

        private static Spectrum Parse(string line)
        {
            var fields = line.Split('\t');
            if (fields.Length != 4) { throw new FormatException("Expected four tab-separated fields: " + line); }
            var peaks = fields[3].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')).ToArray();
            var peakList = new double[2, peaks.Length];
            for (var i = 0; i < peaks.Length; i++)
            {
                if (peaks[i].Length != 2) { throw new FormatException("Expected mz:intensity: " + line); }
                peakList[0, i] = Number(peaks[i][0]);
                peakList[1, i] = Number(peaks[i][1]);
            }
            return new Spectrum { RetentionTime = Number(fields[0]), Filter = fields[1], PrecursorMz = Number(fields[2]), Peaks = peakList };
        }

        private static double Number(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Does nothing in this stub, since Open reads every line at once; the vendor library
        /// releases the open file here.
        /// </summary>
        public void Close()
        {
        }

        public void GetNumberOfControllers(ref int numberOfControllers)
        {
            numberOfControllers = spectra == null ? -1 : 1;
        }

        /// <summary>
        /// Both arguments are ignored in this stub, which has one controller. The vendor library
        /// makes the given controller the one that later calls read.
        /// </summary>
        public void SetCurrentController(int controllerType, int controllerNumber)
        {
        }

        public void GetFirstSpectrumNumber(ref int firstSpectrum)
        {
            if (spectra.Length > 0) { firstSpectrum = 1; }
        }

        public void GetLastSpectrumNumber(ref int lastSpectrum)
        {
            lastSpectrum = spectra.Length;
        }

        /// <summary>
        /// The filter, intensity cutoff, peak limit and centroiding arguments are ignored and
        /// peakFlags is left unchanged. The vendor library applies them.
        /// </summary>
        public void GetMassListFromScanNum(ref int scanNumber, string filter, int intensityCutoffType, int intensityCutoffValue,
                                           int maxNumberOfPeaks, int centroidResult, ref double centroidPeakWidth,
                                           ref object massList, ref object peakFlags, ref int arraySize)
        {
            var peaks = spectra[scanNumber - 1].Peaks;
            massList = peaks;
            arraySize = peaks.GetLength(1);
        }

        public void RTFromScanNum(int scanNumber, ref double retentionTime)
        {
            retentionTime = spectra[scanNumber - 1].RetentionTime;
        }

        public void GetFilterForScanNum(int scanNumber, ref string filter)
        {
            filter = spectra[scanNumber - 1].Filter;
        }

        public void GetPrecursorMassForScanNum(int scanNumber, int msOrder, ref double precursorMass)
        {
            precursorMass = spectra[scanNumber - 1].PrecursorMz;
        }
    }
}
