/*
 * Tests the plug-in: reading a sample file through the service program, and that no such process
 * is left afterward. They also cover the FT-ICR readers' filter strength multiplier and how
 * unreadable and missing files are reported. Further tests check shared read-only streams, the MEF
 * exports with their metadata, and the inclusion-list export. The process check reads /proc, so
 * these tests need a Linux procfs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ThermoRawFileReaderClient;
using WcfRawDataReaderClient;
using Xunit;

namespace ThermoRawFileReader.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so a service program started by one
    /// test cannot show up in another test's ServiceProgramRuns check.
    /// </summary>
    [Collection("service program")]
    public class PluginTests
    {
        private static List<IDictionary<string, object>> ReadAll(IGenericDataReader api, IDisposable reader)
        {
            var scans = new List<IDictionary<string, object>>();
            for (var scan = api.ReadNextScan(reader); scan != null; scan = api.ReadNextScan(reader)) { scans.Add(scan); }
            return scans;
        }

        private static bool ServiceProgramRuns()
        {
            // Looks for any process whose command line names the service executable.
            return Directory.GetDirectories("/proc").Any(p => File.Exists(p + "/cmdline") && File.ReadAllText(p + "/cmdline").Contains("ThermoRawFileReaderService.exe"));
        }

        [Fact]
        public void ReadsTheKeptScansThroughTheServiceProgramAndLeavesNoProcessBehind()
        {
            var api = new LcmsReaderApi();
            List<IDictionary<string, object>> scans;
            XElement details;
            using (var reader = api.CreateReader("sample.raw", new byte[0]))
            {
                scans = ReadAll(api, reader);
                details = api.GetConversionDetails(reader);
            }

            // Scans 3 to 5 of sample.raw do not come back; scans 1 and 6 are MS scans and scans 2
            // and 7 are MS/MS.
            Assert.Equal(new[] { 1, 2, 6, 7 }, scans.Select(s => (int)s["scanNumber"]));
            Assert.Equal(new[] { 1, 2, 1, 2 }, scans.Select(s => (int)s["msLevel"]));
            Assert.Equal(301.1412, scans[1]["precursorMz"]);
            // scans[2] is scan 6, so its peaks and its 0.75-minute time are checked against the
            // float and TimeSpan values the dictionary carries.
            Assert.Equal(new[] { 150.08f, 301.14f, 302.15f }, scans[2]["masses"]);
            Assert.Equal(new[] { 280f, 900f, 700f }, scans[2]["intensities"]);
            Assert.Equal(TimeSpan.FromMinutes(0.75), scans[2]["retentionTime"]);
            Assert.Single(details.Elements("Warning"));
            // Checked after the using block, once Dispose has waited for the program to end.
            Assert.False(ServiceProgramRuns());
        }

        [Fact]
        public void TheFtIcrReadersZeroEachScansFilterStrengthMultiplier()
        {
            foreach (var api in new IGenericDataReader[] { new ThermoFtIcrLcmsReaderApi(), new ThermoFtIcrMetabolomicsReaderApi() })
            {
                using (var reader = api.CreateReader("sample.raw", new byte[0]))
                {
                    // ReadAll makes no post-processing call, so the multiplier is already on each
                    // dictionary that ReadNextScan returns.
                    Assert.All(ReadAll(api, reader), scan => Assert.Equal(0.0, scan["filterStrengthMultiplier"]));
                }
            }
        }

        [Fact]
        public void AnUnreadableFileGivesItsErrorAndAMissingOneFailsToOpen()
        {
            var api = new MetabolomicsReaderApi();
            var unreadable = Path.GetFullPath("unreadable.raw");
            File.WriteAllText(unreadable, "not a spectrum\n");

            using (var reader = api.CreateReader(unreadable, new byte[0]))
            {
                // An unreadable file still opens; it yields no scans and reports its reason as an
                // Error element.
                Assert.Null(api.ReadNextScan(reader));
                Assert.Equal("The file is not a valid raw file.", (string)api.GetConversionDetails(reader).Element("Error").Attribute("text"));
            }
            // The service's fault for a missing file reaches the caller as an
            // InvalidOperationException that keeps its message.
            var missing = Assert.Throws<InvalidOperationException>(() => api.CreateReader("missing.raw", new byte[0]));
            Assert.StartsWith("Could not find file", missing.Message);
            Assert.False(ServiceProgramRuns());
        }
    }

    public class PluginFileTests
    {
        [Fact]
        public void StreamsGivesOneSharedReadOnlyStreamAndMapsOpenFailures()
        {
            var api = new MetabolomicsReaderApi();
            // The second stream opens while the first is still open, so opening must allow shared
            // reading.
            using (var stream = api.Streams("sample.raw").Single())
            using (var second = api.Streams("sample.raw").Single())
            {
                Assert.False(stream.CanWrite);
                Assert.Equal(new FileInfo("sample.raw").Length, second.Length);
            }

            // Open failures are wrapped: a missing folder gives "File does not exist" around a
            // DirectoryNotFoundException, and an empty path wraps an ArgumentException.
            var noFolder = Assert.Throws<InvalidOperationException>(() => api.Streams("no-such-folder/sample.raw"));
            Assert.Equal("File does not exist", noFolder.Message);
            Assert.IsType<DirectoryNotFoundException>(noFolder.InnerException);
            Assert.IsType<ArgumentException>(Assert.Throws<InvalidOperationException>(() => api.Streams("")).InnerException);
        }

        [Fact]
        public void ExportsTheReadersAndTheInclusionListWriterWithTheirMetadata()
        {
            // The catalog holds only the plug-in assembly, the one defining SharedReader.
            var container = new CompositionContainer(new AssemblyCatalog(typeof(SharedReader).Assembly));
            Func<string, IEnumerable<IDictionary<string, object>>> metadata =
                contract => container.GetExports<object, IDictionary<string, object>>(contract).Select(e => e.Metadata);

            var metabolomics = metadata("Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod").ToList();
            var lcms = metadata("Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod").ToList();
            var writer = metadata("Nonlinear.Rothbury.Lcms.InclusionListWriter").Single();

            // Sorted before comparing, since MEF returns exports in no set order.
            Assert.Equal(new[] { "7026E2B3-EDB3-450B-8C6A-13C5CBD1D729", "7FAB0F1A-3AF1-443B-AA87-82DBD0879B36" }, metabolomics.Select(m => (string)m["MethodIdentifier"]).OrderBy(m => m));
            Assert.Equal(new[] { "C7F2BE70-AC00-4C3E-B4EE-C62065B2AC7E", "E48A7D69-9F7F-4B62-B1D7-92413576CF7A" }, lcms.Select(m => (string)m["MethodIdentifier"]).OrderBy(m => m));
            // Single also requires that exactly one LCMS export carries OverrideBuiltInMethod.
            Assert.Equal("6549A427-75A6-4136-88B8-3FD08C6D2CCA", lcms.Single(m => m.ContainsKey("OverrideBuiltInMethod"))["OverrideBuiltInMethod"]);
            Assert.Equal("Thermo Finnigan inclusion list files (*.txt)|*.txt", writer["FileFilter"]);
            Assert.All(container.GetExportedValues<object>("Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod"), reader => Assert.IsAssignableFrom<ILcmsDataReader>(reader));
        }

        private static IDictionary<string, object> Peak(double mz, double startMinutes, double endMinutes)
        {
            return new Dictionary<string, object>
                   {
                       { "mz", mz }, { "retentionTimeStart", TimeSpan.FromMinutes(startMinutes) }, { "retentionTimeEnd", TimeSpan.FromMinutes(endMinutes) },
                   };
        }

        [Fact]
        public void WritesTheInclusionListWithOverlappingWindowsOfOneMzMerged()
        {
            var stream = new MemoryStream();
            // Worked example with 0.5 extra minutes. The three m/z values print as 301.14 and form
            // one group. 301.141 at 2 to 3 widens to 1.5 to 3.5. 301.138 has the reversed window
            // 3.4 to 3.2, which becomes 3.2 to 3.4 and then 2.7 to 3.9; it overlaps and merges
            // into 1.5 to 3.9. The window 10 to 11 becomes 9.5 to 11.5 and stays apart. 150 at 1
            // to 1.5 gives 0.5 to 2.0 and comes first by m/z.
            var peaks = new[] { Peak(301.14, 10, 11), Peak(301.141, 2, 3), Peak(150, 1, 1.5), Peak(301.138, 3.4, 3.2) };

            ThermoFinniganInclusionListExporter.Export(peaks, stream, TimeSpan.FromMinutes(0.5));

            // The expected lines end in Environment.NewLine, and the written bytes are read as
            // ASCII.
            Assert.Equal("150.00\t0.50\t2.00\r\n301.14\t1.50\t3.90\r\n301.14\t9.50\t11.50\r\n".Replace("\r\n", Environment.NewLine),
                         Encoding.ASCII.GetString(stream.ToArray()));
        }
    }
}
