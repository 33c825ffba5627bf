using System.ServiceModel;

namespace WcfRawDataReaderService
{
    public static class Server
    {
        /// <summary>
        /// Hosts the service at the given net.tcp address and returns once a client has closed it.
        /// </summary>
        public static void Start(string address, RemoteSideReaderService service)
        {
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IRemoteSideReader), CreateBinding(), address);
            host.Open();
            service.Closed.WaitOne();
            host.Close();
        }

        /// <summary>
        /// The binding both sides use, with quotas for scans of tens of thousands of peaks.
        /// </summary>
        public static NetTcpBinding CreateBinding()
        {
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            return binding;
        }
    }
}
