/*
 * Opens sessions to a device over a named network and programs devices over CAN. Network resolves
 * the name through a network collection, first starting a shared serial host when the name is a
 * serial port. It hands a hidden form to the collection and session as their synchronizing object.
 * A subclass must configure the network in ConfigureNetwork before each Session is built.
 * CanNetwork keeps the adapter name and baud rate and sets a CANopen or XCP configuration before
 * every call to CreateSession, which applies it through ConfigureNetwork. Dispose closes the form
 * and serial host and disposes every created network.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Serial;
using Obtanix.Sid;
using Obtanix.ToolKit;
using Obtanix.ToolKit.Tool;
using Obtanix.ToolKit.SidSelection;
using Progress = Obtanix.Automation.Progress;
using Obtanix.Can;
using Obtanix.Tcp;
using System.Windows.Forms;

namespace Obtanix.Automation
{
    #region Networks
   
    /// <summary>
    /// Specified a network available for connection to a Obtanix device.
    /// </summary>
    public abstract class Network : IDisposable
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Built on the first lookup and reused for every later session from this instance.
        /// </summary>
        private NetworkCollection _networks;
        /// <summary>
        /// Started once, on the first request for a network named after a serial port.
        /// </summary>
        private SharedSerialClient _sharedSerialClient;
        /// <summary>
        /// Hidden form created on first use; marshalled calls run on the thread that created it.
        /// </summary>
        private Form _dispatcher;

        public Network(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Releases all resources used by this Network.
        /// </summary>
        public void Dispose()
        {
            // Each resource is released only if it was created, so disposing an instance that
            // never opened a session does nothing.
            if (_dispatcher != null)
            {
                _dispatcher.Close();
            }

            if (_sharedSerialClient != null)
            {
                _sharedSerialClient.Close();
            }

            if (_networks != null)
            {
                foreach (INetwork network in _networks)
                {                    
                        network.Dispose();                   
                }
            }
        }
      
        private ISidDocumentProvider GetSidProvider(string sidFilePath)
        {          
            // The extension test is case-sensitive, so only a path ending exactly in .wstool opens
            // as a sealed tool document. Every other path goes to a SID file store without an
            // existence check here.
            if (Path.HasExtension(sidFilePath) && Path.GetExtension(sidFilePath).Equals(".wstool"))
            {
                // if it's a wstool file, ensure it exists, then open it as such
                if (!File.Exists(sidFilePath))
                {
                    throw new ArgumentException("Invalid file path");
                }
                return SealedToolDocument.Open(sidFilePath, Path.GetFileNameWithoutExtension(sidFilePath));               
            }    
            return new SidFileStore(null, sidFilePath);
        }

        private NetworkCollection GetNetworks(ISynchronizeInvoke synchronizingObject)
        {
            if (_networks == null)
            {
                // Created once, with whatever serial client exists at this first call.
                _networks = NetworkCollection.CreateNetworks(synchronizingObject, _sharedSerialClient, _serviceProvider);
            }

            return _networks;
        }

        private INetwork GetNetwork(string networkName, ISynchronizeInvoke synchronizingObject)
        {
            // A network named after a serial port needs the shared serial host before the networks
            // are created; later sessions share the same host.
            if (_sharedSerialClient == null && SerialPort.GetPortNames().Contains(networkName))
            {
                _sharedSerialClient = SharedSerialHostActivation.ActivateHostSync(synchronizingObject);
            }

            INetwork network = GetNetworks(synchronizingObject)[networkName];
            // A known network that cannot connect right now is rejected the same way as an unknown
            // name.
            if ((network == null) || (!network.CanConnect))
            {
                throw new ArgumentException("The specified network is not available", "networkName=" + networkName);
            }
            return network;
        }

        private Form Dispatcher
        {
            get
            {
                if (_dispatcher == null)
                {
                    _dispatcher = new Form();
                    // It is kept off the taskbar and minimized, and Show creates the window handle
                    // a Form needs before it can marshal Invoke calls.
                    _dispatcher.ShowInTaskbar = false;
                    _dispatcher.WindowState = FormWindowState.Minimized;
                    _dispatcher.Show();
                }
                return _dispatcher;
            }
        }      

        protected abstract void ConfigureNetwork(INetwork network);

        protected Session CreateSession(string deviceId, string sidPath, string networkName, object securityCredentials)
        {
            return CreateSession(deviceId, GetSidProvider(sidPath), networkName, securityCredentials);
        }

        protected Session CreateSession(string deviceId, ISidDocumentProvider sidProvider, string networkName, object securityCredentials)
        {
            // The network is configured before the session is built, so a subclass's configuration
            // must already be set when this runs.
            INetwork network = GetNetwork(networkName, Dispatcher);
            ConfigureNetwork(network);
            Session session = new Session(network, deviceId, sidProvider, securityCredentials, Dispatcher, _serviceProvider);
            // A session reports a construction failure through its Exception property, which is
            // thrown here instead of the session being returned.
            if (session.Exception != null)
            {
                throw session.Exception;
            }
           
            return session;
        }       
    }
    
    /// <summary>
    /// An available CAN network.
    /// </summary>
    public class CanNetwork : Network
    {
        private readonly string _adapterName;
        private readonly BaudRateMode _baudRate;
        private INetworkConfiguration _configuration;

        internal CanNetwork(string adapterName, CanBaudRate baudRate, IServiceProvider serviceProvider) : base(serviceProvider)
        {
            _adapterName = adapterName;

            // Undefined numeric values cast to CanBaudRate are refused before the conversion
            // below.
            if (!Enum.IsDefined(typeof(CanBaudRate), baudRate))
            {
                throw new ArgumentException("Baud rate is invalid.");
            }

            // Maps to the BaudRateMode member with the same name; Enum.Parse throws if
            // BaudRateMode has no such name.
            _baudRate = (BaudRateMode) Enum.Parse(typeof (BaudRateMode), baudRate.ToString());
        }

        public Session CreateCanOpenSession(string remoteNodeId, float timeoutSeconds, string sidLocation)
        {
            // Each session call replaces the stored configuration, which CreateSession then
            // applies through ConfigureNetwork; the node id serves as the session's device id.
            _configuration = new CanOpenConfig(_baudRate, timeoutSeconds);
            return CreateSession(remoteNodeId, sidLocation, _adapterName, null);
        }

        public Session CreateXcpSession(uint commandId, bool isExtendedCommandId, uint responseId, bool isExtendedResponseId, string sidLocation)
        {
            _configuration = new XcpCanConfig(_baudRate, new CanIdentifier(isExtendedCommandId, commandId), new CanIdentifier(isExtendedResponseId, responseId));
            // XCP sessions pass an empty device id; the CAN ids come from the command and response
            // identifiers with their extended flags.
            return CreateSession(string.Empty, sidLocation, _adapterName, null);
        }

        public Session CreateXcpSession(uint commandId, bool isExtendedCommandId, uint responseId, bool isExtendedResponseId, string sidLocation, string password, int securityLevel)
        {
            _configuration = new XcpCanConfig(_baudRate, new CanIdentifier(isExtendedCommandId, commandId), new CanIdentifier(isExtendedResponseId, responseId));
            // The password and level travel to the session as its security credentials.
            return CreateSession(string.Empty, sidLocation, _adapterName, new SecurityCredentials(securityLevel, password));
        }

        public void ProgramDeviceXcp(string filePath, uint commandId, bool isExtendedCommandId, uint responseId, bool isExtendedResponseId, Action<Progress> progressListener, string securityDllPath)
        {
            _configuration = new XcpCanConfig(_baudRate, new CanIdentifier(isExtendedCommandId, commandId), new CanIdentifier(isExtendedResponseId, responseId));
            // No SID provider is given, and the session lives only for the load: it is disposed
            // when the load completes or throws.
            using (Session session = CreateSession(string.Empty, (ISidDocumentProvider)null, _adapterName, null))
            {
                session.LoadApplication(filePath, securityDllPath, progressListener);
            }
        }

        public void ProgramDeviceXcp(string filePath, uint commandId, bool isExtendedCommandId, uint responseId, bool isExtendedResponseId, Action<Progress> progressListener, string securityDllPath, string password)
        {
            _configuration = new XcpCanConfig(_baudRate, new CanIdentifier(isExtendedCommandId, commandId), new CanIdentifier(isExtendedResponseId, responseId));
            using (Session session = CreateSession(string.Empty, (ISidDocumentProvider)null, _adapterName, null))
            {
                session.LoadApplication(filePath, securityDllPath, password, progressListener);
            }
        }

        [Obsolete("This method is deprecated and will be removed in a future version. Please use the other CanNetwork.ProgramDeviceXcp method.")]
        public void ProgramDeviceXcp(string filePath, uint commandId, bool isExtendedCommandId, uint responseId, bool isExtendedResponseId, Action<Progress> progressListener)
        {
            // Forwards with no security DLL path.
            ProgramDeviceXcp(filePath, commandId, isExtendedCommandId, responseId, isExtendedResponseId, progressListener, null);
        }

        protected override void ConfigureNetwork(INetwork network)
        {
            _configuration.ConfigureNetwork(network);
        }
    }
    #endregion
}
