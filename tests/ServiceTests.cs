/*
 * Checks the scan reader, which walks a raw file's spectra, keeps only scans whose filter line
 * parses to a usable type, and cleans each peak list. It also checks how that reader reports
 * failures on opening, and the service wrapper that passes scans, warnings and errors to a client.
 * The reader tests feed it an in-memory raw file built from tuples. The last tests start the
 * service program as a separate process and check what it prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Nonlinear.RawDataReader.Interfaces;
using ThermoRawFileReaderService;
using WcfRawDataReaderService;
using Xunit;

namespace ThermoRawFileReader.Tests
{
    /// <summary>
    /// A raw file of the test's own: spectra numbered from 1, each a filter line and mz, intensity
    /// pairs; the retention time of spectrum n is n minutes.
    /// </summary>
    class FakeRawFile : IRawFileReader
    {
        /// <summary>
        /// Spectrum n is stored at index n-1, so every scan-number lookup below subtracts one.
        /// </summary>
        private readonly Tuple<string, double[]>[] spectra;
        /// <summary>
        /// Public so a test can set a zero or negative count to make opening the reader fail.
        /// </summary>
        public int Controllers = 1;
        /// <summary>
        /// Set by Close, so tests can check that a refused file is still closed.
        /// </summary>
        public bool Closed;

        public FakeRawFile(params Tuple<string, double[]>[] spectra) { this.spectra = spectra; }

        public int GetNumberOfControllers() { return Controllers; }
        public void SetCurrentController(int msDetector, int controllerNumber) { }
        public int GetLastSpectrumNumber() { return spectra.Length; }
        /// <summary>
        /// An empty file reports -1 as its first spectrum while its last is 0; the empty-file test
        /// relies on this.
        /// </summary>
        public int GetFirstSpectrumNumber() { return spectra.Length > 0 ? 1 : -1; }
        public TimeSpan RtFromScanNum(int currentSpectrum) { return TimeSpan.FromMinutes(currentSpectrum); }
        /// <summary>
        /// Any number outside 1 to spectra.Length indexes past the array and throws.
        /// </summary>
        public string GetFilterForScanNum(int currentSpectrum) { return spectra[currentSpectrum - 1].Item1; }
        /// <summary>
        /// Hands back the caller's fallback unchanged, so any precursor value seen in the tests is
        /// the one the caller supplied.
        /// </summary>
        public double GetPrecursorMassForScanNum(int scanNumber, double fallback) { return fallback; }
        public void Close() { Closed = true; }
        public ConversionDetailsMessage NoControllersMessage { get { return new ConversionDetailsMessage("no controllers"); } }

        /// <summary>
        /// Unpacks alternating m/z, intensity values into two rows: row 0 holds masses and row 1
        /// intensities. For example {100, 5, 200, 6} gives [[100, 200], [5, 6]]. An odd trailing
        /// value is dropped by the integer division.
        /// </summary>
        public double[,] GetMassListFromScanNum(int scanNumber)
        {
            var pairs = spectra[scanNumber - 1].Item2;
            var result = new double[2, pairs.Length / 2];
            for (var i = 0; i < pairs.Length / 2; i++)
            {
                result[0, i] = pairs[2 * i];
                result[1, i] = pairs[2 * i + 1];
            }
            return result;
        }

        /// <summary>
        /// The pairs alternate m/z and intensity, in the order that GetMassListFromScanNum unpacks
        /// them.
        /// </summary>
        public static Tuple<string, double[]> Spectrum(string filter, params double[] pairs) { return Tuple.Create(filter, pairs); }
    }

    public class ScanRulesTests
    {
        const string Ms = "FTMS + p ESI Full ms [100.00-1000.00]";
        const string Zoom = "FTMS + p ESI Z ms [295.00-305.00]";
        const string Msms = "ITMS + c ESI d Full ms2 301.14@cid35.00 [80.00-320.00]";

        /// <summary>
        /// Drains the reader through MoveNext and Current until MoveNext returns false.
        /// </summary>
        private static List<RemoteSideScanData> ReadAll(ThermoScanDataReader reader)
        {
            var result = new List<RemoteSideScanData>();
            while (reader.MoveNext()) { result.Add(reader.Current); }
            return result;
        }

        private static ThermoScanDataReader Reader(params Tuple<string, double[]>[] spectra)
        {
            // Invariant culture is the baseline where the data is never refused; the comma-culture
            // tests compare against it.
            return new ThermoScanDataReader(new FakeRawFile(spectra), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void KeepsMsmsAndPlainMsSkippingZoomSrmMs3AndUnparseableScans()
        {
            // Of these seven, only the plain MS (scan 1) and the MS2 with a precursor (scan 7)
            // should survive. The zoom scan is dropped because a plain MS exists. The SRM, ms3,
            // ms2 without a precursor and unreadable lines are all dropped.
            var scans = ReadAll(Reader(
                FakeRawFile.Spectrum(Ms, 100, 1),
                FakeRawFile.Spectrum(Zoom, 300, 1),
                FakeRawFile.Spectrum("+ c SRM ms [150.10-150.20]", 150, 1),
                FakeRawFile.Spectrum("ITMS + c ESI Full ms3 301.14@cid35.00 180.30@cid35.00 [50.00-200.00]", 95, 1),
                FakeRawFile.Spectrum("ITMS + c ESI Full ms2 [80.00-320.00]", 150, 1),
                FakeRawFile.Spectrum("unreadable", 150, 1),
                FakeRawFile.Spectrum(Msms, 150, 1)));

            // Kept scans keep their spectrum numbers, so the skipped scans leave gaps rather than
            // being renumbered.
            Assert.Equal(new[] { 1, 7 }, scans.Select(s => s.RemoteScanDescription.ScanNumber));
            var msms = scans[1].RemoteScanDescription;
            Assert.True(msms.IsMsms);
            Assert.Equal(301.14, msms.PrecursorMz);
            // Retention time comes from RtFromScanNum, here 7 minutes for spectrum 7. ScanCount is
            // also 7, the file's spectrum count.
            Assert.Equal(TimeSpan.FromMinutes(7), msms.RetentionTime);
            Assert.Equal(7, msms.ScanCount);
        }

        [Fact]
        public void KeepsZoomScansOnlyWhenTheFileHasNoPlainMs()
        {
            // With no plain MS in the file, the zoom scan at 1 is kept next to the MS2 at 2.
            var scans = ReadAll(Reader(FakeRawFile.Spectrum(Zoom, 300, 1), FakeRawFile.Spectrum(Msms, 150, 1)));

            Assert.Equal(new[] { 1, 2 }, scans.Select(s => s.RemoteScanDescription.ScanNumber));
        }

        [Fact]
        public void MergesEqualMzKeepingTheLowerIntensityAndDropsLowerMzWithOneWarningAFile()
        {
            // The first spectrum holds (100,5), (100,3), (200,6), (150,1). The two 100s merge and
            // keep intensity 3, and 150 is dropped because it follows the larger 200. In the
            // second spectrum 50 follows 100 and is dropped. Both drops produce a single warning.
            var reader = Reader(FakeRawFile.Spectrum(Ms, 100, 5, 100, 3, 200, 6, 150, 1), FakeRawFile.Spectrum(Ms, 100, 1, 50, 1));
            var scans = ReadAll(reader);

            Assert.Equal(new[] { 100f, 200f }, scans[0].Masses[0]);
            Assert.Equal(new[] { 3f, 6f }, scans[0].Intensities[0]);
            Assert.Equal(new[] { 100f }, scans[1].Masses[0]);
            Assert.Single(reader.Warnings);
        }

        [Fact]
        public void RefusesDecimalCommaDataOnlyUnderACommaCulture()
        {
            // A zero m/z after 100 is refused under de-DE with an error carrying a link. Under
            // invariant culture it is simply dropped as a lower m/z.
            var spectrum = FakeRawFile.Spectrum(Ms, 100, 5, 0, 3);
            var commaReader = new ThermoScanDataReader(new FakeRawFile(spectrum), new CultureInfo("de-DE"));

            var error = Assert.Throws<ConversionErrorException>(() => commaReader.MoveNext());
            Assert.NotNull(error.ErrorDetails.LinkUri);
            // Once the error has been thrown, the reader yields no further scans.
            Assert.False(commaReader.MoveNext());
            Assert.Equal(new[] { 100f }, ReadAll(Reader(spectrum))[0].Masses[0]);
        }

        [Fact]
        public void RefusesMissingFilesFilesWithoutSpectraAndMissingOrNegativeControllerCounts()
        {
            // A path that does not exist fails in the constructor, before any spectrum is read.
            var missing = Assert.Throws<InvalidOperationException>(() => new ThermoScanDataReader(new FileInfo("missing.raw")));
            Assert.StartsWith("Could not find file", missing.Message);

            var empty = new FakeRawFile();
            // A file with no spectra is refused, and the reader still closes it.
            Assert.Throws<InvalidOperationException>(() => new ThermoScanDataReader(empty, CultureInfo.InvariantCulture));
            Assert.True(empty.Closed);

            // A negative controller count raises an error whose text comes from the raw file's
            // NoControllersMessage, and the file is closed.
            var noControllers = new FakeRawFile(FakeRawFile.Spectrum(Ms)) { Controllers = -1 };
            var error = Assert.Throws<ConversionErrorException>(() => new ThermoScanDataReader(noControllers, CultureInfo.InvariantCulture));
            Assert.Equal("no controllers", error.ErrorDetails.Text);
            Assert.True(noControllers.Closed);

            // A count of zero is refused as well.
            var zeroControllers = new FakeRawFile(FakeRawFile.Spectrum(Ms)) { Controllers = 0 };
            Assert.Throws<ConversionErrorException>(() => new ThermoScanDataReader(zeroControllers, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The letters p and c set profiled or centroided, and + or - set the polarity. With no
        /// sign the mode is Neutral. A null line yields Invalid, UserManagedToolLeaveUnset and
        /// Positive.
        /// </summary>
        [Theory]
        [InlineData("FTMS + p ESI Full ms [100.00-1000.00]", ThermoScanType.MS, 0, ProfiledOrCentroided.Profiled, Polarity.Positive)]
        [InlineData("ITMS - c ESI d Full ms2 301.14@cid35.00 [80.00-320.00]", ThermoScanType.Msms, 301.14, ProfiledOrCentroided.Centroided, Polarity.Negative)]
        [InlineData("FTMS + p ESI Z ms [295.00-305.00]", ThermoScanType.MSZoom, 0, ProfiledOrCentroided.Profiled, Polarity.Positive)]
        [InlineData("c Q1MS [100.00-200.00]", ThermoScanType.MS, 0, ProfiledOrCentroided.Centroided, Polarity.Neutral)]
        [InlineData("+ c SRM ms [150.10-150.20]", ThermoScanType.Invalid, 0, ProfiledOrCentroided.Centroided, Polarity.Positive)]
        [InlineData("+ c Full ms3 301.14@cid35.00 180.30@cid35.00 [50.00-200.00]", ThermoScanType.Invalid, 0, ProfiledOrCentroided.Centroided, Polarity.Positive)]
        [InlineData("+ c Full ms2 [80.00-320.00]", ThermoScanType.Invalid, 0, ProfiledOrCentroided.Centroided, Polarity.Positive)]
        [InlineData(null, ThermoScanType.Invalid, 0, ProfiledOrCentroided.UserManagedToolLeaveUnset, Polarity.Positive)]
        public void ParsesFilterLines(string filterLine, ThermoScanType scanType, double precursorMz, ProfiledOrCentroided dataType, Polarity polarity)
        {
            var filter = ThermoScanFilter.Parse(filterLine);

            Assert.Equal(scanType, filter.ScanType);
            Assert.Equal(precursorMz, filter.PrecursorMz);
            Assert.Equal(dataType, filter.IndicatedDataType);
            Assert.Equal(polarity, filter.IonizationMode);
        }
    }

    public class RemoteReaderServiceTests
    {
        [Fact]
        public void AConversionErrorOnOpeningBecomesAnErrorAndNoScans()
        {
            var service = new ThermoRemoteReaderService();
            IRemoteSideReader contract = service;
            var details = new ConversionDetailsMessage("cannot convert");

            // OpenReader takes a factory. A conversion error thrown by it is recorded rather than
            // rethrown, leaving a reader with no scans.
            service.OpenReader(() => { throw new ConversionErrorException(details); });

            Assert.False(contract.MoveNext());
            Assert.Equal(new[] { details }, contract.Errors());
        }

        [Fact]
        public void OtherOpeningFailuresReachTheClientAsFaults()
        {
            IRemoteSideReader contract = new ThermoRemoteReaderService();

            // A failure of any other kind, here a missing file, reaches the client as a
            // FaultException that keeps the original message.
            var fault = Assert.Throws<FaultException>(() => contract.Open("missing.raw", new byte[0]));
            Assert.StartsWith("Could not find file", fault.Message);
        }

        [Fact]
        public void ForwardsEachWarningOnceAndEndsTheScansOnAConversionError()
        {
            var service = new ThermoRemoteReaderService();
            IRemoteSideReader contract = service;
            // Spectrum 1 has 50 after 100, which gives a warning. Spectrum 2 is clean. Spectrum 3
            // has 0 after 100, which de-DE turns into an error.
            var rawFile = new FakeRawFile(FakeRawFile.Spectrum("+ p Full ms", 100, 1, 50, 1), FakeRawFile.Spectrum("+ p Full ms", 100, 1),
                                          FakeRawFile.Spectrum("+ p Full ms", 100, 1, 0, 1));
            service.OpenReader(() => new ThermoScanDataReader(rawFile, new CultureInfo("de-DE")));

            Assert.True(contract.MoveNext());
            Assert.True(contract.MoveNext());
            // The third call hits the error, so scanning ends after two scans.
            Assert.False(contract.MoveNext());
            Assert.Single(contract.Warnings());
            Assert.Single(contract.Errors());
            // After the failed call, CurrentScan still holds the last good scan.
            Assert.Equal(new[] { 100f }, contract.CurrentScan().Masses[0]);
        }
    }

    /// <summary>
    /// Tests in one xUnit collection do not run in parallel with each other, so these process runs
    /// take turns.
    /// </summary>
    [Collection("service program")]
    public class DebugRunTests
    {
        private static Process Run(string file)
        {
            // Runs the executable from the working directory, passing DebugingRun and the file
            // name as arguments. Both output streams are redirected so the tests can read them.
            var process = Process.Start(new ProcessStartInfo(Path.GetFullPath("ThermoRawFileReaderService.exe"), "DebugingRun " + file)
                                        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.WaitForExit();
            return process;
        }

        [Fact]
        public void PrintsOneLinePerKeptScan()
        {
            var output = Run("sample.raw").StandardOutput.ReadToEnd();

            // One line is printed per kept scan, so the gaps in numbering show which scans were
            // skipped. Splitting with RemoveEmptyEntries discards the empty piece after the final
            // newline.
            Assert.Equal(new[]
                         {
                             "Scan number 1, peakCount 3, Precursor 0",
                             "Scan number 2, peakCount 3, Precursor 301.1412",
                             "Scan number 6, peakCount 3, Precursor 0",
                             "Scan number 7, peakCount 2, Precursor 302.1518",
                         }, output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void FailsOnAMissingFile()
        {
            var process = Run("missing.raw");

            // A missing file must end the process with a nonzero exit code and report the failure
            // on standard error.
            Assert.NotEqual(0, process.ExitCode);
            Assert.Contains("Could not find file", process.StandardError.ReadToEnd());
        }
    }
}
