/*
 * Scan kinds parsed from filter lines; Invalid scans are always skipped.
 */
namespace ThermoRawFileReaderService
{
    public enum ThermoScanType
    {
        Invalid = 0,
        MS = 1,
        MSZoom = 2,
        Msms = 3,
    }
}
