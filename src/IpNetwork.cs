using System;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;
using Obtanix.Servlink.Tcp;
using Obtanix.Tcp;
using Obtanix.Xcp.Tcp;

namespace Obtanix.Automation
{
    /// <summary>
    /// Make an IpNetwork instance and call CreateServlinkSession(...) or CreateXcpSession(...) to make a connection
    /// to a Obtanix device.
    /// </summary>
    public class IpNetwork : Network
    {
        private enum SupportedProtocols
        {
            Servlink,
            XCP
        }

        /// <summary>
        /// The connection target is kept in fields so ConfigureNetwork can use it, which means each
        /// Create or Program call overwrites the one before it.
        /// </summary>
        private string _hostAddress;
        private Type _protocol;
        /// <summary>
        /// The Servlink methods set the Servlink port 666; the XCP and programming calls set their own.
        /// </summary>
        private int _port = 666;

        internal IpNetwork(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }

        /// <summary>
        /// Creates a session using the Servlink protocol over TCP/IP.
        /// </summary>
        /// <param name="hostAddress">A hostname or IP-number of the device to connect to, typically
        /// "localhost".</param>
        /// <param name="sidLocation">Path to the file containing device configuration information.</param>
        /// <param name="accountName">The username to be used during authentication.</param>
        /// <param name="password">The password belonging to the user specified by the account name.</param>
        /// <returns>A Session object that represents the open connection to the device.</returns>
        public Session CreateServlinkTcpSession(string hostAddress, string sidLocation, string accountName,
            string password)
        {
            _hostAddress = hostAddress;            
            _port = 666;
            _protocol = typeof(Obtanix.Servlink.Tcp.ApplicationProtocolFactory);
            // The network is found by the name "TCP/IP"; the address reaches it only through
            // ConfigureNetwork.
            return CreateSession(string.Empty, sidLocation, "TCP/IP",
                new AccountBasedSecurityCredentials(accountName, password));
        }

        /// <summary>
        /// Creates a session using the Servlink protocol over TCP/IP.
        /// </summary>
        /// <param name="hostAddress">A hostname or IP-number of the device to connect to, typically
        /// "localhost".</param>
        /// <param name="sidLocation">Path to the file containing device configuration information.</param>
        /// <param name="password">If the securityLevel is set to 2 for the service or supervisor, then set the password.</param>
        /// <param name="securityLevel">The user level which determines the set of permissions (1, 2, 3, or 4).</param>
        /// <returns>A Session object that represents the open connection to the device.</returns>
        public Session CreateServlinkTcpSession(string hostAddress, string sidLocation, 
            string password, int securityLevel)
        {
            _hostAddress = hostAddress;
            _port = 666;
            _protocol = typeof(Obtanix.Servlink.Tcp.ApplicationProtocolFactory);
            return CreateSession(string.Empty, sidLocation, "TCP/IP",
                new SecurityCredentials(securityLevel, password));
        }

        /// <summary>
        /// Create a session over TCP/IP using the xcp protocol. 
        /// </summary>
        /// <param name="hostAddress">IP address or name of the Ethernet device.</param>
        /// <param name="port">The XCP port of the device. For example, 5558.</param>
        /// <param name="sidPath">File path to the device config file.</param>
        /// <returns>A Session object that represents the open connection to the device.</returns>
        public Session CreateXcpTcpSession(string hostAddress, int port, string sidPath)
        {
            _hostAddress = hostAddress;
            _port = port;
            _protocol = typeof(Obtanix.Xcp.Tcp.ApplicationProtocolFactory);
            // null credentials: this session sends no authentication.
            return CreateSession(string.Empty, sidPath, "TCP/IP", null);
        }

        /// <summary>
        /// Create a session over TCP/IP using the xcp protocol. 
        /// </summary>
        /// <param name="hostAddress">IP address or name of the Ethernet device.</param>
        /// <param name="port">The XCP port of the device. For example, 5558.</param>
        /// <param name="sidPath">File path to the device config file.</param>
        /// <param name="password">If the securityLevel is set to 2 for the service or supervisor, then set the password.</param>
        /// <param name="securityLevel">The user level which determines the set of permissions (1, 2, 3, or 4).</param>
        /// <returns>A Session object that represents the open connection to the device.</returns>
        public Session CreateXcpTcpSession(string hostAddress, int port, 
            string sidPath, string password, int securityLevel)
        {
            _hostAddress = hostAddress;
            _port = port;
            _protocol = typeof(Obtanix.Xcp.Tcp.ApplicationProtocolFactory);
            return CreateSession(string.Empty, sidPath, "TCP/IP", new SecurityCredentials(securityLevel, 
                password));
        }

        /// <summary>
        /// Program an XCP device. This will fail if the device is not in a user mode that
        /// will allow programming. The status LED should be flashing red/amber. Also, the
        /// connection needs to be closed on the properties page to allow this operation to
        /// proceed.
        /// </summary>
        /// <param name="filePath">Path to the application file.</param>
        /// <param name="hostAddress">IP address or name of the Ethernet device.</param>
        /// <param name="port">The XCP port of the device. For example, 5558.</param>
        /// <param name="progressListener">
        /// Method to call back with progress messages.
        /// </param>
        /// <param name="securityDllPath">
        /// The path to the security DLL. If unspecified, the default will be used.
        /// </param>
        public void ProgramDeviceXcp(string filePath, string hostAddress, int port, 
            Action<Progress> progressListener, string securityDllPath)
        {            
            _hostAddress = hostAddress;
            _port = port;
            _protocol = typeof(Obtanix.Xcp.Tcp.ApplicationProtocolFactory);
            // No device description is loaded, because programming needs only the transport. The
            // session is disposed when loading finishes or fails.
            using (var session = CreateSession(string.Empty, (ISidDocumentProvider)null, "TCP/IP", null))
            {
                session.LoadApplication(filePath, securityDllPath, progressListener);
            }
        }

        /// <summary>
        /// Program an XCP device. This will fail if the device is not in a user mode that
        /// will allow programming. The status LED should be flashing red/amber. Also, the
        /// connection needs to be closed on the properties page to allow this operation to
        /// proceed.
        /// </summary>
        /// <param name="filePath">Path to the application file.</param>
        /// <param name="hostAddress">IP address or name of the Ethernet device.</param>
        /// <param name="port">The XCP port of the device. For example, 5558.</param>
        /// <param name="progressListener">
        /// Method to call back with progress messages.
        /// </param>
        /// <param name="securityDllPath">
        /// The path to the security DLL. If unspecified, the default will be used.
        /// </param>
        /// <param name="password">Some application files may require a password.</param>
        public void ProgramDeviceXcp(string filePath, string hostAddress, int port, 
            Action<Progress> progressListener, string securityDllPath, string password)
        {
            _hostAddress = hostAddress;
            _port = port;
            _protocol = typeof(Obtanix.Xcp.Tcp.ApplicationProtocolFactory);
            using (var session = CreateSession(string.Empty, (ISidDocumentProvider)null, "TCP/IP", null))
            {
                session.LoadApplication(filePath, securityDllPath, password, progressListener);
            }
        }

        /// <summary>
        /// Program an XCP device. This will fail if the device is not in a user mode that
        /// will allow programming. The status LED should be flashing red/amber. Also, the
        /// connection needs to be closed on the properties page to allow this operation to
        /// proceed.
        /// </summary>
        /// <param name="filePath">Path to the application file.</param>
        /// <param name="hostAddress">IP address or name of the Ethernet device.</param>
        /// <param name="port">The XCP port of the device. For example, 5558.</param>
        /// <param name="progressListener">
        /// Method to call back with progress messages.
        /// </param>
        [Obsolete("This method is deprecated and will be removed in a future version. Please use " +
                  "the other IpNetwork.ProgramDeviceXcp method.")]
        public void ProgramDeviceXcp(string filePath, string hostAddress, int port, Action<Progress> progressListener)
        {
            // Passes null as the security DLL path, which the other overload documents as meaning
            // the default.
            ProgramDeviceXcp(filePath, hostAddress, port, progressListener, null);
        }

        protected override void ConfigureNetwork(INetwork network)
        {
            // Exactly one device identifier is set: the address and port from the most recent
            // call.
            var ids = new NetworkProperties.DeviceIdentifier[1];
            ids[0] = new NetworkProperties.DeviceIdentifier(_hostAddress, _port);

            ((NetworkProperties)network.Properties).LastConnectedDeviceIdsForSelectedProtocol = ids;

            foreach (var protocol in ((NetworkProperties)network.Properties).Protocols)
            {
                // The exact type must match, so a subclass of the protocol type is not selected.
                // If none matches, the selected protocol stays as it was.
                if (protocol.GetType().Equals(_protocol))
                {
                    ((NetworkProperties)network.Properties).SelectedProtocol = protocol;
                    break;
                }
            }
        }
    }
}
