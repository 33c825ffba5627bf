/*
 * Implements the generic Thermo RAW data reader. The user picks files, each file opens as a
 * read-only stream, and scans are read through an ApplicationSideDictionaryScanReader that runs a
 * separate service executable. The static constructor picks that executable once, from the process
 * bitness and a registry check. ReadNextScan and GetConversionDetails cast their reader argument
 * back to that type, so they need a reader made by CreateReader. The subclasses are MEF exports
 * for the metabolomics and LCMS job-method contracts; the FT-ICR ones tag imported files with
 * ".FT" and zero each scan's filter strength multiplier.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using WcfRawDataReaderClient;

namespace ThermoRawFileReaderClient {
    public class SharedReader : IGenericDataReader
    {
        const string serviceExecutable32 = "ThermoRawFileReaderService.exe";
        const string serviceExecutable64 = "ThermoRawFileReaderService64.exe";
        /// <summary>
        /// Assigned only in the static constructor, so it is fixed for the life of the process.
        /// </summary>
        static readonly string serviceExecutable;
        /// <summary>
        /// Static and settable through ServiceFolder, so a change affects every reader created
        /// afterwards from any instance; CreateReader resolves it relative to this assembly's
        /// directory.
        /// </summary>
        static string serviceFolder = "ThermoRawFileReader";
        /// <summary>
        /// Passed with every selected file to ImportedFile; it is empty for the plain readers and
        /// ".FT" for the FT-ICR subclasses.
        /// </summary>
        private readonly string importedDataTypeIndicatorTag;

        protected SharedReader() : this(String.Empty)
        { }

        protected SharedReader(string dataTypeIndicatorTag)
        {
            importedDataTypeIndicatorTag = dataTypeIndicatorTag;
        }

        static SharedReader()
        {
            // The 64-bit service is used only when the process is 64-bit and the default value of
            // this CLSID key is non-empty. A missing key or value yields null, which IsNullOrEmpty
            // treats as absent, so such processes fall back to the 32-bit executable.
            if (Environment.Is64BitProcess) {
                string clsidPath = (string)Registry.GetValue(@"HKEY_CLASSES_ROOT\CLSID\{1d23188d-53fe-4c25-b032-dc70acdbdc02}", String.Empty, null);
                if (!String.IsNullOrEmpty(clsidPath)) {
                    serviceExecutable = serviceExecutable64;
                    return;
                }
            }
            serviceExecutable = serviceExecutable32;
        }

        public static string ServiceFolder { get { return SharedReader.serviceFolder; } set { SharedReader.serviceFolder = value; } }

        public static string ServiceExecutable { get { return serviceExecutable; } }

        public IEnumerable<IDictionary<string, object>> OpenFiles(IWin32Window parent)
        {
            // The filter limits selection to .raw files, and disposing the dialog releases its
            // window handle.
            using (var view = new OpenFileDialog { Title = "Select files", Multiselect = true, SupportMultiDottedExtensions = true, Filter = "Thermo files (*.RAW) |*.raw" }) {
                // On cancel an empty array is returned rather than null; each chosen file is
                // passed with an empty byte array as its parameters.
                if (view.ShowDialog(parent) == DialogResult.OK)
                    return view.FileNames.Select(f => ImportExportHelper.ImportedFile(f, importedDataTypeIndicatorTag, new byte[0]));
                return new IDictionary<string, object>[0];
            }
        }

        public IDisposable CreateReader(string fileName, byte[] parameters)
        {
            // With the default folder in a 32-bit process, the path is <assembly
            // directory>\ThermoRawFileReader\ThermoRawFileReaderService.exe.
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            string dataDirectory = Path.GetDirectoryName(thisAssembly.Location);
            return new ApplicationSideDictionaryScanReader(fileName, parameters, new FileInfo(Path.Combine(dataDirectory, Path.Combine(ServiceFolder, ServiceExecutable))));
        }

        /// <summary>
        /// Every open failure becomes an InvalidOperationException with a readable message, keeping
        /// the original as the inner exception. PathTooLongException and DirectoryNotFoundException
        /// derive from IOException, so their catches must come before the IOException catch.
        /// FileNotFoundException has no catch of its own and lands in the IOException branch.
        /// </summary>
        public IEnumerable<Stream> Streams(string fileName)
        {
            try {
                // FileShare.Read lets other readers open the file at the same time but refuses
                // writers.
                return new[] { new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read) };
            } catch (ArgumentException e) {
                throw new InvalidOperationException("Invalid file name", e);
            } catch (NotSupportedException e) {
                throw new InvalidOperationException("Invalid file name", e);
            } catch (System.Security.SecurityException e) {
                throw new InvalidOperationException("Cannot access file", e);
            } catch (PathTooLongException e) {
                throw new InvalidOperationException("Path is too long", e);
            } catch (DirectoryNotFoundException e) {
                throw new InvalidOperationException("File does not exist", e);
            } catch (IOException e) {
                string message = e.Message;
                // A last Win32 error of 32 (sharing violation) replaces the message with advice to
                // close the other application; any other error keeps the IOException's own
                // message.
                var error = (Win32ErrorCode)Marshal.GetLastWin32Error();
                if (error == Win32ErrorCode.ERROR_SHARING_VIOLATION)
                {
                    message = "Could not access this file because it is being used by another application. Close this application before trying to re-import the file.";
                }
                throw new InvalidOperationException(message, e);
            }
        }

		private enum Win32ErrorCode {
            ERROR_SHARING_VIOLATION = 32,
		}

		/// <summary>
		/// The cast throws InvalidCastException for any reader not made by CreateReader; the method
		/// is virtual so the FT-ICR subclasses can adjust each scan.
		/// </summary>
		public virtual IDictionary<string, object> ReadNextScan(IDisposable reader)
        {
            var serviceReader = (ApplicationSideDictionaryScanReader)reader;
            return serviceReader.TryReadNext();
        }

        public XElement GetConversionDetails(System.IDisposable reader)
        {
            var serviceReader = (ApplicationSideDictionaryScanReader)reader;
            return serviceReader.GetConversionDetails();
        }

        /// <summary>
        /// Both post-process methods return the input dictionary unchanged.
        /// </summary>
        public IDictionary<string, object> PostProcessMSMethods(IDisposable reader, IDictionary<string, object> data)
        {
            return data;
        }

        public IDictionary<string, object> PostProcessMsmsMethods(IDisposable reader, IDictionary<string, object> data)
        {
            return data;
        }
    }

    [Export("Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod")]
    [ExportMetadata("Name", "Thermo .Raw Files")]
    [ExportMetadata("MethodIdentifier", "7FAB0F1A-3AF1-443B-AA87-82DBD0879B36")]
    public class MetabolomicsReaderApi : SharedReader, IMetabolomicsDataReader
    {
    }

    [Export("Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod")]
    [ExportMetadata("Name", "Thermo FT-ICR .Raw Files")]
    [ExportMetadata("MethodIdentifier", "7026E2B3-EDB3-450B-8C6A-13C5CBD1D729")]
    public class ThermoFtIcrMetabolomicsReaderApi : SharedReader, ILcmsDataReader
    {
        /// <summary>
        /// The ".FT" tag is attached to every file imported through this reader.
        /// </summary>
        public ThermoFtIcrMetabolomicsReaderApi() : base(".FT")
        {}

        public override IDictionary<string, object> ReadNextScan(IDisposable reader)
        {
            var result = base.ReadNextScan(reader);
            // The filter strength multiplier is set to 0 on every scan before it is returned.
            ImportExportHelper.SetFilterStrengthMultiplier(result, 0);
            return result;
        }
    }

    [Export("Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod")]
    [ExportMetadata("Name", "Thermo .Raw Files")]
    [ExportMetadata("MethodIdentifier", "C7F2BE70-AC00-4C3E-B4EE-C62065B2AC7E")]
    [ExportMetadata("OverrideBuiltInMethod", "6549A427-75A6-4136-88B8-3FD08C6D2CCA")]
    public class LcmsReaderApi : SharedReader, ILcmsDataReader
    {
    }

    [ExportMetadata("Name", "Thermo FT-ICR .Raw Files")]
    [Export("Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod")]
    [ExportMetadata("MethodIdentifier", "E48A7D69-9F7F-4B62-B1D7-92413576CF7A")]
    public class ThermoFtIcrLcmsReaderApi : SharedReader, ILcmsDataReader
    {
        /// <summary>
        /// Same ".FT" tagging as the metabolomics FT-ICR reader, registered under the LCMS
        /// contract.
        /// </summary>
        public ThermoFtIcrLcmsReaderApi() : base(".FT")
        { }

        public override IDictionary<string, object> ReadNextScan(IDisposable reader)
        {
            var result = base.ReadNextScan(reader);
            ImportExportHelper.SetFilterStrengthMultiplier(result, 0);
            return result;
        }
    }
}
