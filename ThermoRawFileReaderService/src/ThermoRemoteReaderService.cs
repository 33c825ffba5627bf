/*
 * Adapts ThermoScanDataReader to the RemoteSideReaderService base: it opens the reader, steps
 * through it, forwards its warnings, and turns ConversionErrorException into error details instead
 * of exceptions. Until a reader opens successfully, the field holds a FailedThermoScanDataReader,
 * so stepping yields no scans.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Nonlinear.Atlanta.Extensions;
using WcfRawDataReaderService;

namespace ThermoRawFileReaderService
{
    public class ThermoRemoteReaderService : RemoteSideReaderService
    {
        private IThermoScanDataReader reader = new FailedThermoScanDataReader();
        protected override void OpenReader(string fileName, byte[] parameters)
        {
            OpenReader(() => new ThermoScanDataReader(new FileInfo(fileName)));
        }

        /// <summary>
        /// Public so callers can supply any IThermoScanDataReader factory in place of the
        /// file-based one.
        /// </summary>
        public void OpenReader(Func<IThermoScanDataReader> createReader)
        {
            reader = CreateReader(createReader);
        }

        private IThermoScanDataReader CreateReader(Func<IThermoScanDataReader> createReader)
        {
            // Only ConversionErrorException becomes error details plus an empty reader; other
            // exceptions, such as the missing-file InvalidOperationException, reach the caller.
            try
            {
                return createReader();
            }
            catch (ConversionErrorException ex)
            {
                AddErrorDetails(ex.ErrorDetails);
                return new FailedThermoScanDataReader();
            }
        }

        protected override bool ReaderMoveNext()
        {
            try
            {
                var hasMoved = reader.MoveNext();
                // Warnings are forwarded before clearing because Warnings exposes the live list; a
                // ConversionErrorException ends iteration by returning false.
                reader.Warnings.ForEach(AddWarningDetails);
                reader.ClearWarnings();
                return hasMoved;
            }
            catch (ConversionErrorException ex)
            {
                AddErrorDetails(ex.ErrorDetails);
                return false;
            }
        }

        protected override RemoteSideScanData ReaderCurrentScan
        {
            get { return reader.Current; }
        }

        public override bool RequiresBackgroundProcessing
        {
            get { return false; }
        }

        protected override void CloseReader()
        {
            Close();
        }

        public void Close()
        {
            reader.Close();
        }
    }
}
