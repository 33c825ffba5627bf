using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;

namespace WcfRawDataReaderClient
{
    /// <summary>
    /// The host application's contract for a reader of one kind of data file.
    /// </summary>
    public interface IGenericDataReader
    {
        IEnumerable<IDictionary<string, object>> OpenFiles(IWin32Window parent);
        IDisposable CreateReader(string fileName, byte[] parameters);
        IEnumerable<Stream> Streams(string fileName);
        IDictionary<string, object> ReadNextScan(IDisposable reader);
        XElement GetConversionDetails(IDisposable reader);
        IDictionary<string, object> PostProcessMSMethods(IDisposable reader, IDictionary<string, object> data);
        IDictionary<string, object> PostProcessMsmsMethods(IDisposable reader, IDictionary<string, object> data);
    }

    public interface IMetabolomicsDataReader : IGenericDataReader
    {
    }

    public interface ILcmsDataReader : IGenericDataReader
    {
    }

    public static class ImportExportHelper
    {
        /// <summary>
        /// The host's entry for one chosen file.
        /// </summary>
        public static IDictionary<string, object> ImportedFile(string fileName, string dataTypeIndicatorTag, byte[] parameters)
        {
            return new Dictionary<string, object> { { "fileName", fileName }, { "dataTypeIndicatorTag", dataTypeIndicatorTag }, { "parameters", parameters } };
        }

        /// <summary>
        /// Does nothing for the null that follows the last scan.
        /// </summary>
        public static void SetFilterStrengthMultiplier(IDictionary<string, object> scan, double value)
        {
            if (scan != null) { scan["filterStrengthMultiplier"] = value; }
        }
    }
}
