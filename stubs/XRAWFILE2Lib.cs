// Stand-in for the vendor's older XRawfile2 COM library: only the members the service calls, over
// the plain text spectrum file that SpectrumTextFile reads; it reports no precursor m/z of its own.
using SpectrumTextFiles;

namespace XRAWFILE2Lib
{
    public interface XRawfile : ISpectrumTextFile
    {
    }

    public class XRawfileClass : SpectrumTextFile, XRawfile
    {
    }
}
