/*
 * Describes a scan read from a raw file: its peaks as parallel mass and intensity arrays, plus a
 * description of when and how it was taken. ScanDescription is the serializable form of that
 * description. Its setters are private, so values enter only through the two factory methods or
 * CopyOf. RemoteSideScanData uses CopyOf to turn any IScanDescription into what is sent to the
 * client.
 */
using System;
using System.Runtime.Serialization;

namespace Nonlinear.RawDataReader.Interfaces
{
    /// <summary>
    /// DataContractSerializer sends enum members by name, so client and service need the same
    /// member names here and in Polarity.
    /// </summary>
    public enum ProfiledOrCentroided
    {
        Centroided,
        Profiled,
        UserManagedToolLeaveUnset,
    }

    public enum Polarity
    {
        Positive,
        Negative,
        Neutral,
    }

    public interface IScanDescription
    {
        TimeSpan RetentionTime { get; }
        int ScanNumber { get; }
        bool IsMsms { get; }
        /// <summary>
        /// Zero for MS scans.
        /// </summary>
        double PrecursorMz { get; }
        ProfiledOrCentroided DataType { get; }
        Polarity Polarity { get; }
        int ScanCount { get; }
    }

    /// <summary>
    /// One scan's peaks, masses and intensities index by index.
    /// </summary>
    public interface ISingleBinScan
    {
        float[] Masses { get; }
        float[] Intensities { get; }
        IScanDescription Description { get; }
    }

    public class SingleBinScan : ISingleBinScan
    {
        /// <summary>
        /// Keeps the given arrays themselves, without copying them.
        /// </summary>
        public SingleBinScan(float[] masses, float[] intensities, IScanDescription description)
        {
            Masses = masses;
            Intensities = intensities;
            Description = description;
        }

        public float[] Masses { get; private set; }
        public float[] Intensities { get; private set; }
        public IScanDescription Description { get; private set; }
    }

    [DataContract]
    public class ScanDescription : IScanDescription
    {
        /// <summary>
        /// DataContractSerializer sets DataMember properties through reflection, so private setters
        /// are enough for the receiving side to fill them.
        /// </summary>
        [DataMember] public TimeSpan RetentionTime { get; private set; }
        [DataMember] public int ScanNumber { get; private set; }
        [DataMember] public bool IsMsms { get; private set; }
        [DataMember] public double PrecursorMz { get; private set; }
        [DataMember] public ProfiledOrCentroided DataType { get; private set; }
        [DataMember] public Polarity Polarity { get; private set; }
        [DataMember] public int ScanCount { get; private set; }

        /// <summary>
        /// IsMsms stays false and PrecursorMz stays 0, as IScanDescription asks of MS scans.
        /// </summary>
        public static IScanDescription MsScanDescription(TimeSpan retentionTime, int scanNumber, ProfiledOrCentroided dataType, Polarity polarity, int scanCount)
        {
            return new ScanDescription { RetentionTime = retentionTime, ScanNumber = scanNumber, DataType = dataType, Polarity = polarity, ScanCount = scanCount };
        }

        public static IScanDescription MsmsScanDescription(TimeSpan retentionTime, int scanNumber, ProfiledOrCentroided dataType, Polarity polarity, double precursorMz, int scanCount)
        {
            return new ScanDescription { RetentionTime = retentionTime, ScanNumber = scanNumber, DataType = dataType, Polarity = polarity, ScanCount = scanCount, IsMsms = true, PrecursorMz = precursorMz };
        }

        /// <summary>
        /// A copy of any description, in the form that crosses to the client.
        /// </summary>
        public static ScanDescription CopyOf(IScanDescription description)
        {
            // Copies member by member, so a description that computes its values is fixed at the
            // values read here.
            return new ScanDescription
                   {
                       RetentionTime = description.RetentionTime, ScanNumber = description.ScanNumber, DataType = description.DataType,
                       Polarity = description.Polarity, ScanCount = description.ScanCount, IsMsms = description.IsMsms, PrecursorMz = description.PrecursorMz,
                   };
        }
    }
}
