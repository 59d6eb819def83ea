using System.ServiceModel;

namespace ValreviaDiscovery
{
    /// <summary>
    /// Abre un canal WCF con sesión hacia el servidor de aplicaciones Valrevia:
    /// net.tcp://{server}:{port}/{nombre del contrato sin la I inicial}.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string server, string port)
        {
            var binding = new NetTcpBinding(SecurityMode.Transport);
            // Substring(1) drops the first letter of the contract name: for IKNmPrencWCF the path
            // is KNmPrencWCF.
            var address = new EndpointAddress("net.tcp://" + server + ":" + port + "/" + typeof(T).Name.Substring(1));

            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
