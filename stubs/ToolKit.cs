// Stand-in for the outside tool kit (namespaces Obtanix.ToolKit.*): the network collection over the
// bench, the SID providers (SID files and tool files, see the README) and the connection wizard that
// builds a session to a bench device.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Serial;
using Obtanix.Sid;

namespace Obtanix.ToolKit
{
    /// <summary>The networks of the bench: "TCP/IP" and one for each other Network name.</summary>
    public class NetworkCollection : IEnumerable<INetwork>
    {
        private readonly List<BenchNetwork> _networks = new List<BenchNetwork>();

        public static NetworkCollection CreateNetworks(ISynchronizeInvoke synchronizeObject, SharedSerialClient serialClient,
            IServiceProvider serviceProvider)
        {
            var collection = new NetworkCollection();
            List<BenchDevice> devices = Bench.Load();
            collection._networks.Add(new BenchNetwork("TCP/IP", "TCP/IP", devices.Where(d => d.Kind == "TCP/IP").ToList()));
            foreach (var group in devices.Where(d => d.Kind != "TCP/IP").GroupBy(d => d.Network))
            {
                collection._networks.Add(new BenchNetwork(group.Key, group.First().Kind, group.ToList()));
            }
            return collection;
        }

        public INetwork this[string networkName]
        {
            get { return _networks.FirstOrDefault(n => n.Name == networkName); }
        }

        public IEnumerator<INetwork> GetEnumerator()
        {
            return _networks.Cast<INetwork>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Obtanix.ToolKit.SidSelection
{
    /// <summary>SIDs read from files; a file that cannot be read offers no SID.</summary>
    public class SidFileStore : ISidDocumentProvider
    {
        private readonly List<ISidDocument> _documents = new List<ISidDocument>();

        public SidFileStore(object owner, params string[] paths)
        {
            foreach (string path in paths)
            {
                try
                {
                    _documents.Add(new SidDocument(path));
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Cannot read SID " + path + ": " + e.Message, "SidFileStore");
                }
            }
        }

        internal SidFileStore(IEnumerable<ISidDocument> documents)
        {
            _documents.AddRange(documents);
        }

        public ISidDocument GetSidDocument(ApplicationIdentifier applicationId)
        {
            return _documents.FirstOrDefault(d => d.Identifier.Equals(applicationId));
        }

        public List<ISidDocument> GetFirstCompatibleSidDocuments(string[] specifications)
        {
            return _documents.Where(d => specifications.Contains(d.Specification)).ToList();
        }
    }
}

namespace Obtanix.ToolKit.Tool
{
    /// <summary>A tool file: a Tool element holding the SIDs of the tool.</summary>
    public class SealedToolDocument : Obtanix.ToolKit.SidSelection.SidFileStore
    {
        private SealedToolDocument(IEnumerable<ISidDocument> documents)
            : base(documents)
        {
        }

        public static SealedToolDocument Open(string path, string toolName)
        {
            var document = new XmlDocument();
            document.Load(path);
            return new SealedToolDocument(document.DocumentElement.SelectNodes("Sid").Cast<XmlElement>()
                .Select(sid => (ISidDocument)new SidDocument(sid)));
        }
    }
}

namespace Obtanix.ToolKit.Wizard
{
    public class DeviceBinding
    {
        public DeviceBinding(ISession session, DesignedDeviceApplication application)
        {
            Session = session;
        }

        internal ISession Session { get; private set; }
    }

    /// <summary>Connects to a device of a bench network: select the device, take its SID, log in.</summary>
    public class DeviceBuilder : IDisposable
    {
        public delegate void DeviceBuilderFinishedDelegate(INetwork network, ISession session, IParameterDocument parameterDocument);

        private readonly BenchNetwork _network;
        private readonly bool _sidProviderAvailable;
        private readonly DeviceBuilderFinishedDelegate _finished;
        private readonly Action<string> _failed;
        private readonly ISynchronizeInvoke _synchronizeObject;
        private BenchSession _session;
        private bool _disposed;

        public DeviceBuilder(INetwork network, bool sidProviderAvailable, DeviceBuilderFinishedDelegate finished, Action<string> failed,
            IServiceProvider serviceProvider, ISynchronizeInvoke synchronizeObject)
        {
            _network = (BenchNetwork)network;
            _sidProviderAvailable = sidProviderAvailable;
            _finished = finished;
            _failed = failed;
            _synchronizeObject = synchronizeObject;
        }

        public event Action<ISession, Action<AccountBasedSecurityCredentials>> CredentialsRequested;
        public event Action<ISession> RequestForSidDocument;
        public event Action<INetwork> RequestToSelectDevice;
        public event Action<Device> RequestForSecurityLogin;

        public string PreviouslyUsedDeviceNetworkId { get; set; }

        public void Build()
        {
            Step(() =>
            {
                _network.FindSessions();
                if (_network.Sessions.Count == 0)
                {
                    _failed("No device answers on " + _network.Name + " with the settings given.");
                    return;
                }
                RequestToSelectDevice(_network);
            });
        }

        public void ContinueWithDevice(DeviceBinding binding)
        {
            _session = (BenchSession)binding.Session;
            Step(() =>
            {
                if (_sidProviderAvailable)
                {
                    RequestForSidDocument(_session);
                }
                else
                {
                    ContinueWithSidDocument(new NullSidDocument(_session.ApplicationId));
                }
            });
        }

        public void ContinueWithSidDocument(ISidDocument sidDocument)
        {
            _session.SidDocument = sidDocument;
            _session.Device = new Device(_session.Identifier, _session, new DeviceParameterDocument(_session),
                new BenchSecurity(_session.Bench));
            Step(() =>
            {
                string account = _session.Bench.Attribute("Account");
                if (account.Length == 0)
                {
                    Login();
                    return;
                }
                CredentialsRequested(_session, credentials => Step(() =>
                {
                    if (credentials == null || credentials.AccountName != account
                        || credentials.Password != _session.Bench.Attribute("AccountPassword"))
                    {
                        _failed("Account login failed for " + (credentials == null ? "no account" : credentials.AccountName));
                        return;
                    }
                    Login();
                }));
            });
        }

        private void Login()
        {
            if (_session.Bench.Attribute("Password").Length == 0)
            {
                ContinueWithSecurity();
            }
            else
            {
                RequestForSecurityLogin(_session.Device);
            }
        }

        public void ContinueWithSecurity()
        {
            Step(() => _finished(_network, _session, _session.Device.ParameterDocument));
        }

        /// <summary>Runs one step of the build through the synchronizing object; a failing step ends the build.</summary>
        private void Step(Action step)
        {
            Bench.Step(_synchronizeObject, () => _disposed, _failed, step);
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
