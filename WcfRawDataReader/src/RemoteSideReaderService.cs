using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;

namespace WcfRawDataReaderService
{
    /// <summary>
    /// What the client asks of the service program: one file is opened, read scan by scan, and
    /// closed, which ends the program.
    /// </summary>
    [ServiceContract]
    public interface IRemoteSideReader
    {
        /// <summary>
        /// A file that cannot be opened gives a fault carrying the reason.
        /// </summary>
        [OperationContract]
        void Open(string fileName, byte[] parameters);
        [OperationContract]
        bool MoveNext();
        [OperationContract]
        RemoteSideScanData CurrentScan();
        [OperationContract]
        ConversionDetailsMessage[] Errors();
        [OperationContract]
        ConversionDetailsMessage[] Warnings();
        /// <summary>
        /// One-way, since the service program ends once it is closed.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Close();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public abstract class RemoteSideReaderService : IRemoteSideReader
    {
        private readonly List<ConversionDetailsMessage> errors = new List<ConversionDetailsMessage>();
        private readonly List<ConversionDetailsMessage> warnings = new List<ConversionDetailsMessage>();
        private readonly ManualResetEvent closed = new ManualResetEvent(false);

        protected abstract void OpenReader(string fileName, byte[] parameters);
        protected abstract bool ReaderMoveNext();
        protected abstract RemoteSideScanData ReaderCurrentScan { get; }
        public abstract bool RequiresBackgroundProcessing { get; }
        protected abstract void CloseReader();

        protected void AddErrorDetails(ConversionDetailsMessage details)
        {
            errors.Add(details);
        }

        protected void AddWarningDetails(ConversionDetailsMessage details)
        {
            warnings.Add(details);
        }

        /// <summary>
        /// Set once the client has closed the service.
        /// </summary>
        public WaitHandle Closed { get { return closed; } }

        void IRemoteSideReader.Open(string fileName, byte[] parameters)
        {
            try
            {
                OpenReader(fileName, parameters);
            }
            catch (Exception e)
            {
                throw new FaultException(e.Message);
            }
        }

        bool IRemoteSideReader.MoveNext()
        {
            return ReaderMoveNext();
        }

        RemoteSideScanData IRemoteSideReader.CurrentScan()
        {
            return ReaderCurrentScan;
        }

        ConversionDetailsMessage[] IRemoteSideReader.Errors()
        {
            return errors.ToArray();
        }

        ConversionDetailsMessage[] IRemoteSideReader.Warnings()
        {
            return warnings.ToArray();
        }

        void IRemoteSideReader.Close()
        {
            try
            {
                CloseReader();
            }
            finally
            {
                closed.Set();
            }
        }
    }
}
