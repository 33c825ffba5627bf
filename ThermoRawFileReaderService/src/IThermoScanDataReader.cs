/*
 * Forward-only scan cursor read by ThermoRemoteReaderService; Warnings build up until
 * ClearWarnings empties them.
 */
using System.Collections.Generic;
using WcfRawDataReaderService;

namespace ThermoRawFileReaderService
{
    public interface IThermoScanDataReader
    {
        bool MoveNext();
        RemoteSideScanData Current { get; }
        void Close();
        IEnumerable<ConversionDetailsMessage> Warnings { get; }
        void ClearWarnings();
    }
}
