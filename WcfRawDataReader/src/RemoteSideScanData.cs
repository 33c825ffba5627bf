using System.Runtime.Serialization;
using Nonlinear.RawDataReader.Interfaces;

namespace WcfRawDataReaderService
{
    /// <summary>
    /// A scan as it crosses to the client; a single-bin scan has one array of masses and one of
    /// intensities.
    /// </summary>
    [DataContract]
    public class RemoteSideScanData
    {
        public RemoteSideScanData(ISingleBinScan scan)
        {
            Masses = new[] { scan.Masses };
            Intensities = new[] { scan.Intensities };
            RemoteScanDescription = ScanDescription.CopyOf(scan.Description);
        }

        [DataMember] public float[][] Masses { get; private set; }
        [DataMember] public float[][] Intensities { get; private set; }
        [DataMember] public ScanDescription RemoteScanDescription { get; private set; }
    }
}
