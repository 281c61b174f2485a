// Stand-in for the outside network properties of the CAN, serial Servlink and TCP/IP networks
// (namespaces Obtanix.Can, Obtanix.Servlink.*, Obtanix.Xcp.Tcp, Obtanix.Tcp): the settings the
// project gives a network before it connects, which the bench reads to find the device that answers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Obtanix.DataAccess;

namespace Obtanix.Can
{
    public class CanIdentifier
    {
        public CanIdentifier(bool isExtended, uint id)
        {
            IsExtended = isExtended;
            Id = id;
        }

        internal bool IsExtended { get; private set; }
        internal uint Id { get; private set; }

        public override string ToString()
        {
            return Id.ToString() + (IsExtended ? "x" : string.Empty);
        }
    }

    public abstract class CanProtocolProperties
    {
    }

    public class CanOpenProtocolProperties : CanProtocolProperties
    {
        public CanOpenProtocolProperties(TimeSpan timeout)
        {
        }
    }

    public class XcpProtocolProperties : CanProtocolProperties
    {
        public IList<DeviceIdentifier> LastConnectedDeviceIdentifiers { get; set; }

        public class DeviceIdentifier
        {
            public DeviceIdentifier(CanIdentifier command, CanIdentifier response, string name)
            {
                Command = command;
                Response = response;
            }

            internal CanIdentifier Command { get; private set; }
            internal CanIdentifier Response { get; private set; }
        }
    }

    public class CanNetwork
    {
        public class NetworkProperties : INetworkProperties
        {
            public BaudRateMode BaudRate { get; set; }
            public CanProtocolProperties CurrentProtocol { get; set; }
        }
    }
}

namespace Obtanix.Servlink.Serial
{
    public class ServlinkSerialNetwork
    {
        public class NetworkProperties : INetworkProperties
        {
            public BaudRateMode BaudRateMode { get; set; }
        }
    }

    /// <summary>The client of the shared serial host; the bench's serial networks need no host.</summary>
    public class SharedSerialClient
    {
        public void Close()
        {
        }
    }

    public static class SharedSerialHostActivation
    {
        public static SharedSerialClient ActivateHostSync(ISynchronizeInvoke synchronizeObject)
        {
            return new SharedSerialClient();
        }
    }
}

namespace Obtanix.Servlink.Tcp
{
    public class ApplicationProtocolFactory : IApplicationProtocolFactory
    {
    }
}

namespace Obtanix.Xcp.Tcp
{
    public class ApplicationProtocolFactory : IApplicationProtocolFactory
    {
    }
}

namespace Obtanix.Tcp
{
    public class NetworkProperties : INetworkProperties
    {
        public NetworkProperties()
        {
            Protocols = new List<IApplicationProtocolFactory>
            {
                new Obtanix.Servlink.Tcp.ApplicationProtocolFactory(),
                new Obtanix.Xcp.Tcp.ApplicationProtocolFactory()
            };
            SelectedProtocol = Protocols[0];
        }

        public DeviceIdentifier[] LastConnectedDeviceIdsForSelectedProtocol { get; set; }
        public IList<IApplicationProtocolFactory> Protocols { get; private set; }
        public IApplicationProtocolFactory SelectedProtocol { get; set; }

        public class DeviceIdentifier
        {
            public DeviceIdentifier(string hostAddress, int port)
            {
                HostAddress = hostAddress;
                Port = port;
            }

            internal string HostAddress { get; private set; }
            internal int Port { get; private set; }
        }
    }
}
