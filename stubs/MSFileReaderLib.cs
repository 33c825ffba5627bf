// Stand-in for the vendor's MSFileReader COM library: only the members the service calls, over the
// plain text spectrum file that SpectrumTextFile reads.
using SpectrumTextFiles;

namespace MSFileReaderLib
{
    public interface IXRawfile : ISpectrumTextFile
    {
    }

    /// <summary>
    /// The newer interface, which also reports the precursor m/z of a scan.
    /// </summary>
    public interface IXRawfile4 : IXRawfile
    {
        void GetPrecursorMassForScanNum(int scanNumber, int msOrder, ref double precursorMass);
    }

    public class MSFileReader_XRawfileClass : SpectrumTextFile, IXRawfile4
    {
    }
}
