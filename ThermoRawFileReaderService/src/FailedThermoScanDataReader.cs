/*
 * Empty reader that ThermoRemoteReaderService holds before a file opens and after opening fails:
 * MoveNext is false, Current is null, there are no warnings, and Close does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using WcfRawDataReaderService;

namespace ThermoRawFileReaderService
{
    class FailedThermoScanDataReader:IThermoScanDataReader
    {
        public bool MoveNext()
        {
            return false;
        }

        public RemoteSideScanData Current { get { return null; } }

        public void Close()
        {
        }

        public IEnumerable<ConversionDetailsMessage> Warnings { get { return Enumerable.Empty<ConversionDetailsMessage>(); }}
        public void ClearWarnings() { }
    }
}
