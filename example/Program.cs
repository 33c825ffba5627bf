// Example host: does the host application's part, which is not rebuilt. It loads a plug-in folder
// through MEF as the host does and calls the exports.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using WcfRawDataReaderClient;

static class Program
{
    /// <summary>
    /// A reader may be exported under either contract, and ReadFiles searches both for the method
    /// identifier.
    /// </summary>
    static readonly string[] ReaderContracts = { "Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod", "Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod" };
    const string WriterContract = "Nonlinear.Rothbury.Lcms.InclusionListWriter";

    /// <summary>
    /// OpenFiles takes an owner window, so readers can show Windows Forms dialogs, which need a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: HostExample.exe <plug-in folder> [<MethodIdentifier> | inclusion-list <peaks file> <output file>]");
            return 2;
        }
        // The catalog takes the assemblies in the folder, as the host loads its plug-ins.
        var container = new CompositionContainer(new DirectoryCatalog(Path.GetFullPath(args[0])));
        // One argument lists the exports. "inclusion-list" needs two more arguments, and anything
        // else is taken as a MethodIdentifier.
        if (args.Length == 1) { ListExports(container); }
        else if (args[1] == "inclusion-list") { WriteInclusionList(container, args[2], args[3]); }
        else { ReadFiles(container, args[1]); }
        return 0;
    }

    static void ListExports(CompositionContainer container)
    {
        foreach (var contract in ReaderContracts.Concat(new[] { WriterContract }))
        {
            Console.WriteLine(contract);
            foreach (var export in container.GetExports<object, IDictionary<string, object>>(contract))
            {
                // Only the keys the export has are printed, in this order.
                var metadata = new[] { "Name", "MethodIdentifier", "FileFilter", "OverrideBuiltInMethod" }.Where(export.Metadata.ContainsKey);
                Console.WriteLine("  " + string.Join(", ", metadata.Select(key => key + "=" + export.Metadata[key])));
            }
        }
    }

    static void ReadFiles(CompositionContainer container, string methodIdentifier)
    {
        // Single throws unless exactly one reader export has the identifier. Calling Equals on the
        // argument makes metadata of another type compare false. Value creates the export's
        // instance.
        var reader = (IGenericDataReader)ReaderContracts.SelectMany(c => container.GetExports<object, IDictionary<string, object>>(c))
                                                        .Single(e => methodIdentifier.Equals(e.Metadata["MethodIdentifier"])).Value;
        foreach (var file in reader.OpenFiles(null))
        {
            var fileName = (string)file["fileName"];
            Console.WriteLine("{0} (tag '{1}')", fileName, file["dataTypeIndicatorTag"]);
            try
            {
                foreach (var stream in reader.Streams(fileName))
                {
                    using (stream) { Console.WriteLine("  stream of {0} bytes", stream.Length); }
                }
                // The handle from CreateReader is passed back into each reader call and is
                // disposed when the block ends, also on an exception.
                using (var scans = reader.CreateReader(fileName, (byte[])file["parameters"]))
                {
                    for (var scan = reader.ReadNextScan(scans); scan != null; scan = reader.ReadNextScan(scans))
                    {
                        // The post-processed dictionary replaces the scan, so the line below
                        // prints what post-processing returned.
                        scan = (int)scan["msLevel"] == 2 ? reader.PostProcessMsmsMethods(scans, scan) : reader.PostProcessMSMethods(scans, scan);
                        Console.WriteLine("  scan {0}: MS{1}, {2:F2} min, {3} peaks, precursor {4}{5}", scan["scanNumber"], scan["msLevel"],
                                          ((TimeSpan)scan["retentionTime"]).TotalMinutes, ((float[])scan["masses"]).Length, scan["precursorMz"],
                                          scan.ContainsKey("filterStrengthMultiplier") ? ", filter strength multiplier " + scan["filterStrengthMultiplier"] : "");
                    }
                    // Read after the last scan, so the details cover the whole file.
                    Console.WriteLine(reader.GetConversionDetails(scans));
                }
            }
            catch (Exception e)
            {
                // Caught per file, so one file that fails to open or read does not stop the rest.
                Console.WriteLine("  error: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The peaks file has one peak a line: m/z, retention-time window start and end in minutes,
    /// tab-separated.
    /// </summary>
    static void WriteInclusionList(CompositionContainer container, string peaksFile, string outputFile)
    {
        // GetExportedValue throws unless exactly one export matches the writer contract.
        var writer = container.GetExportedValue<Action<IEnumerable<IDictionary<string, object>>, Stream>>(WriterContract);
        // Example: the line "301.14\t3.4\t3.2" gives m/z 301.14 with a window from 3.4 to 3.2
        // minutes. A start after the end is kept as given, since PeakToExportFormat orders the
        // two.
        var peaks = File.ReadAllLines(peaksFile).Select(line => line.Split('\t').Select(f => double.Parse(f, CultureInfo.InvariantCulture)).ToArray())
                        .Select(f => new Dictionary<string, object>
                                     {
                                         { "mz", f[0] }, { "retentionTimeStart", TimeSpan.FromMinutes(f[1]) }, { "retentionTimeEnd", TimeSpan.FromMinutes(f[2]) },
                                     });
        // The peaks are parsed lazily, while the writer enumerates them.
        using (var stream = File.Create(outputFile)) { writer(peaks, stream); }
    }
}
