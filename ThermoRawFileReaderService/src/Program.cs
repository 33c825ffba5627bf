/*
 * Process entry point that first starts unhandled-exception reporting. If the first argument is
 * DebugingRun, it prints each readable scan of the file named by the second argument. Any other
 * first argument is passed to Server.Start with a new ThermoRemoteReaderService, and with no
 * arguments nothing runs.
 */
using System;
using System.IO;
using WcfRawDataReaderService;
using Nonlinear.CustomerService.Reporting;

namespace ThermoRawFileReaderService
{
    static class Program
    {
        static UnhandledExceptionReporter exceptionReporter;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            exceptionReporter = new UnhandledExceptionReporter("ThermoRawFileReader");
            exceptionReporter.Start();
            
            if (args.Length > 0)
            {
                if(args[0] == "DebugingRun")
                {
                    DebugingRun(args);
                }
                else
                {
                    Server.Start(args[0], new ThermoRemoteReaderService());
                }
            }
        }

        /// <summary>
        /// Needs args[1]; because ThermoScanDataReader skips scan types it does not accept, only
        /// scans that pass its filter rules are printed.
        /// </summary>
        private static void DebugingRun(string[] args)
        {
            var filename = args[1];

            var reader = new ThermoScanDataReader(new FileInfo(filename));
            while (reader.MoveNext())
            {
                var scan = reader.Current;
                Console.WriteLine("Scan number {0}, peakCount {1}, Precursor {2}",
                                  scan.RemoteScanDescription.ScanNumber, scan.Masses[0].Length,
                                  scan.RemoteScanDescription.PrecursorMz);
            }
        }
    }
}
