/*
 * Starts the service executable as a child process with a loopback net.tcp address on a free port.
 * It polls until that port takes connections, then opens a channel and asks the service to open
 * the file. Scans are pulled one MoveNext and CurrentScan pair at a time and flattened into
 * dictionaries with fixed keys. Errors and warnings come back as XML. Dispose closes the channel,
 * whose one-way Close lets Server.Start return in the service program, then waits for the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using WcfRawDataReaderService;

namespace WcfRawDataReaderClient
{
    /// <summary>
    /// Runs the service program for one file and hands its scans on as dictionaries; disposing it
    /// closes the service and so ends the program.
    /// </summary>
    public class ApplicationSideDictionaryScanReader : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// These stay null when construction fails before they are made, which is why Dispose
        /// checks them.
        /// </summary>
        private readonly ChannelFactory<IRemoteSideReader> factory;
        private readonly IRemoteSideReader service;

        public ApplicationSideDictionaryScanReader(string fileName, byte[] parameters, FileInfo serviceExecutable)
        {
            var port = FreePort();
            var address = string.Format("net.tcp://127.0.0.1:{0}/RawDataReader", port);
            // The address is the program's only argument, and UseShellExecute false starts the
            // executable itself.
            process = Process.Start(new ProcessStartInfo(serviceExecutable.FullName, address) { UseShellExecute = false });
            try
            {
                // The channel is made only once the program listens, since calls to a port nobody
                // listens on fail.
                WaitUntilListening(port);
                factory = new ChannelFactory<IRemoteSideReader>(Server.CreateBinding(), address);
                service = factory.CreateChannel();
                service.Open(fileName, parameters);
            }
            catch (Exception e)
            {
                // Dispose ends the started program here too. A fault from Open carries the
                // service-side message and becomes an InvalidOperationException; other exceptions
                // are rethrown with their stack.
                Dispose();
                if (e is FaultException) { throw new InvalidOperationException(e.Message, e); }
                throw;
            }
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, which is read and then released.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void WaitUntilListening(int port)
        {
            while (true)
            {
                // Checked before each try, so a program that stops at start ends the wait.
                if (process.HasExited) { throw new InvalidOperationException("The reader service ended before it could be reached."); }
                try
                {
                    using (new TcpClient("127.0.0.1", port)) { return; }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The next scan, or null after the last.
        /// </summary>
        public IDictionary<string, object> TryReadNext()
        {
            if (!service.MoveNext()) { return null; }
            var scan = service.CurrentScan();
            var description = scan.RemoteScanDescription;
            // Only the first bin is used; msLevel is 2 for MS/MS scans and 1 otherwise.
            return new Dictionary<string, object>
                   {
                       { "masses", scan.Masses[0] },
                       { "intensities", scan.Intensities[0] },
                       { "retentionTime", description.RetentionTime },
                       { "scanNumber", description.ScanNumber },
                       { "msLevel", description.IsMsms ? 2 : 1 },
                       { "precursorMz", description.PrecursorMz },
                       { "dataType", description.DataType },
                       { "polarity", description.Polarity },
                       { "scanCount", description.ScanCount },
                   };
        }

        public XElement GetConversionDetails()
        {
            return new XElement("ConversionDetails",
                                service.Errors().Select(m => ToXml("Error", m)),
                                service.Warnings().Select(m => ToXml("Warning", m)));
        }

        private static XElement ToXml(string kind, ConversionDetailsMessage message)
        {
            var result = new XElement(kind, new XAttribute("text", message.Text));
            // Example: a warning without a link gives a Warning element with only a text
            // attribute.
            if (message.LinkUri != null)
            {
                result.Add(new XAttribute("link", message.LinkUri), new XAttribute("linkText", message.LinkText));
            }
            return result;
        }

        public void Dispose()
        {
            try
            {
                // Close is one-way, so it does not wait for the service. A CommunicationException
                // from a broken channel is swallowed, so the process is still waited for.
                if (service != null) { service.Close(); }
                if (factory != null) { factory.Close(); }
            }
            catch (CommunicationException) {}
            // Waits up to ten seconds for the program to end before killing it.
            if (!process.WaitForExit(10000)) { process.Kill(); }
        }
    }
}
