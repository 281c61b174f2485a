// Stand-in for the controls on the wire: the bench. The XML file named by the environment variable
// OBTANIX_BENCH (format in the README) lists the devices; each network, session, device memory,
// security check and event log below works on those devices, and saving to nonvolatile memory or
// programming an application writes them back into that file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using Obtanix.Can;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Serial;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    /// <summary>One device of the bench file, with its memory.</summary>
    internal class BenchDevice
    {
        private readonly XmlElement _element;
        private readonly Dictionary<string, string> _memory = new Dictionary<string, string>();

        internal BenchDevice(XmlElement element)
        {
            _element = element;
            foreach (XmlElement value in element.SelectNodes("Value"))
            {
                _memory[value.GetAttribute("Name")] = value.InnerText;
            }
        }

        internal string Attribute(string name)
        {
            return _element.GetAttribute(name);
        }

        internal string Network { get { return Attribute("Network"); } }
        internal string Kind { get { return Attribute("Kind").Length == 0 ? "TCP/IP" : Attribute("Kind"); } }
        internal string Identifier { get { return Attribute("Identifier"); } }

        internal string ApplicationId
        {
            get { return Attribute("ApplicationId"); }
            set { _element.SetAttribute("ApplicationId", value); }
        }

        internal bool Speaks(string protocol)
        {
            string protocols = Attribute("Protocols");
            return protocols.Length == 0 || protocols.Split(' ').Contains(protocol);
        }

        internal bool RunsAt(BaudRateMode baudRate)
        {
            return baudRate == BaudRateMode.AutoDetection || Attribute("BaudRate") == baudRate.ToString();
        }

        /// <summary>A parameter's or an array's value as the control computes it.</summary>
        internal TextValue Read(ParameterDescriptor descriptor, ISidDocument sid)
        {
            var bit = descriptor.DataTypeDescriptor as BitFieldDataTypeDescriptor;
            if (bit != null)
            {
                long baseValue = Convert.ToInt64(BaseValue(bit.BaseParameterName, sid), CultureInfo.InvariantCulture);
                return new TextValue(((baseValue >> bit.Bit) & 1) == 1 ? "True" : "False");
            }
            if (descriptor.ExpressionDescriptor != null)
            {
                double derived = descriptor.ExpressionDescriptor.Evaluate(
                    Convert.ToDouble(BaseValue(descriptor.ExpressionDescriptor.ParameterName, sid), CultureInfo.InvariantCulture));
                if (descriptor.Type.Type != "Float32")
                {
                    derived = Math.Round(derived);
                }
                return descriptor.Type.Normalize(new TextValue(derived.ToString("R", CultureInfo.InvariantCulture)));
            }
            string text;
            if (!_memory.TryGetValue(descriptor.Name.EscapedName, out text))
            {
                return descriptor.DefaultValue;
            }
            return descriptor.IsArray ? new TextValue(text.Split(','), CultureInfo.InvariantCulture) : new TextValue(text);
        }

        private IConvertible BaseValue(ParameterName baseName, ISidDocument sid)
        {
            ParameterDescriptor baseDescriptor = sid.ParameterDescriptors[baseName];
            return baseDescriptor.Type.Parse(Read(baseDescriptor, sid));
        }

        /// <summary>Writes a value that the caller has checked; a derived value goes to its base.</summary>
        internal void Write(ParameterDescriptor descriptor, TextValue value, ISidDocument sid)
        {
            if (descriptor.ExpressionDescriptor != null)
            {
                ParameterDescriptor baseDescriptor;
                TextValue baseValue = BaseValueGiving(descriptor, value, sid, out baseDescriptor);
                Write(baseDescriptor, baseValue, sid);
                return;
            }
            _memory[descriptor.Name.EscapedName] = string.Join(",",
                Elements(descriptor, value).Select(e => descriptor.Type.Normalize(new TextValue(e, value.Culture)).ToString()).ToArray());
        }

        /// <summary>The value that a write of this value would store, checked against the ranges of
        /// the parameter and, for a derived value, of its base.</summary>
        internal bool Fits(ParameterDescriptor descriptor, TextValue value, ISidDocument sid)
        {
            string[] elements = Elements(descriptor, value);
            if (descriptor.IsArray && elements.Length != descriptor.Type.Length)
            {
                return false;
            }
            if (!elements.All(e => descriptor.Type.IsValid(new TextValue(e, value.Culture))))
            {
                return false;
            }
            if (descriptor.ExpressionDescriptor != null)
            {
                ParameterDescriptor baseDescriptor;
                TextValue baseValue = BaseValueGiving(descriptor, value, sid, out baseDescriptor);
                return Fits(baseDescriptor, baseValue, sid);
            }
            return !(descriptor.DataTypeDescriptor is IBitFieldDataTypeDescriptor);
        }

        /// <summary>The elements of an array value, or the one element of a value.</summary>
        private static string[] Elements(ParameterDescriptor descriptor, TextValue value)
        {
            return value.Elements ?? (descriptor.IsArray ? value.Text.Split(',') : new[] { value.Text });
        }

        /// <summary>The base value that gives this derived value.</summary>
        private static TextValue BaseValueGiving(ParameterDescriptor descriptor, TextValue value, ISidDocument sid,
            out ParameterDescriptor baseDescriptor)
        {
            baseDescriptor = sid.ParameterDescriptors[descriptor.ExpressionDescriptor.ParameterName];
            return descriptor.ExpressionDescriptor.InverseEvaluate(value, CultureInfo.InvariantCulture, baseDescriptor.DataTypeDescriptor);
        }

        /// <summary>A table's index arrays and output array: memory text "i1;i2;...;output".</summary>
        internal TextValue[] ReadTable(LookupTableDescriptor table)
        {
            var arrays = new List<ParameterDescriptor>(table.IndexArrayDescriptors) { table.OutputArrayDescriptor };
            string text;
            if (!_memory.TryGetValue(table.Name.EscapedName, out text))
            {
                return arrays.Select(a => a.DefaultValue).ToArray();
            }
            return text.Split(';').Select(a => new TextValue(a.Split(','), CultureInfo.InvariantCulture)).ToArray();
        }

        internal void WriteTable(LookupTableDescriptor table, IList<TextValue> arrays)
        {
            _memory[table.Name.EscapedName] = string.Join(";", arrays.Select(a => a.ToString()).ToArray());
        }

        internal IEnumerable<XmlElement> EventRecords(string eventName)
        {
            foreach (XmlElement log in _element.SelectNodes("Event"))
            {
                if (log.GetAttribute("Name") == eventName)
                {
                    return log.SelectNodes("Record").OfType<XmlElement>().ToList();
                }
            }
            return new List<XmlElement>();
        }

        /// <summary>Writes the memory and the application id back into the bench file.</summary>
        internal void Save()
        {
            foreach (XmlElement value in _element.SelectNodes("Value").OfType<XmlElement>().ToList())
            {
                _element.RemoveChild(value);
            }
            foreach (var entry in _memory)
            {
                XmlElement value = _element.OwnerDocument.CreateElement("Value");
                value.SetAttribute("Name", entry.Key);
                value.InnerText = entry.Value;
                _element.AppendChild(value);
            }
            Bench.Save(_element.OwnerDocument);
        }
    }

    internal static class Bench
    {
        internal const string Variable = "OBTANIX_BENCH";

        internal static List<BenchDevice> Load()
        {
            string path = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(path))
            {
                return new List<BenchDevice>();
            }
            var document = new XmlDocument();
            document.Load(path);
            return document.DocumentElement.SelectNodes("Device").OfType<XmlElement>().Select(e => new BenchDevice(e)).ToList();
        }

        internal static void Save(XmlDocument document)
        {
            document.Save(Environment.GetEnvironmentVariable(Variable));
        }

        /// <summary>Runs one step of a procedure through the synchronizing object, unless the
        /// procedure has stopped; a step that throws fails the procedure with its message.</summary>
        internal static void Step(ISynchronizeInvoke synchronizeObject, Func<bool> stopped, Action<string> failed, Action step)
        {
            Post(synchronizeObject, () =>
            {
                if (stopped())
                {
                    return;
                }
                string failure = null;
                try
                {
                    step();
                }
                catch (Exception e)
                {
                    failure = e.Message;
                }
                if (failure != null)
                {
                    failed(failure);
                }
            });
        }

        /// <summary>Runs the action through the synchronizing object when there is one.</summary>
        internal static void Post(ISynchronizeInvoke synchronizeObject, Action action)
        {
            if (synchronizeObject != null)
            {
                synchronizeObject.BeginInvoke(action, null);
            }
            else
            {
                action();
            }
        }
    }

    /// <summary>A network of the bench: "TCP/IP", or a serial port or CAN adapter of its devices.</summary>
    internal class BenchNetwork : INetwork
    {
        private readonly List<BenchDevice> _devices;
        private readonly List<ISession> _sessions = new List<ISession>();

        internal BenchNetwork(string name, string kind, List<BenchDevice> devices)
        {
            Name = name;
            Kind = kind;
            _devices = devices;
            if (kind == "Serial") Properties = new ServlinkSerialNetwork.NetworkProperties();
            else if (kind == "Can") Properties = new CanNetwork.NetworkProperties();
            else Properties = new Obtanix.Tcp.NetworkProperties();
        }

        internal string Name { get; private set; }
        internal string Kind { get; private set; }
        public bool CanConnect { get { return true; } }
        public INetworkProperties Properties { get; private set; }
        public bool IsSingleDeviceNetwork { get { return Kind == "Serial"; } }
        public IList<ISession> Sessions { get { return _sessions; } }

        public IApplicationProtocolFactory ApplicationProtocolFactory
        {
            get
            {
                var tcp = Properties as Obtanix.Tcp.NetworkProperties;
                return tcp != null ? tcp.SelectedProtocol : null;
            }
        }

        /// <summary>Finds the devices that answer with the network's current properties.</summary>
        internal void FindSessions()
        {
            _sessions.Clear();
            foreach (BenchDevice device in _devices)
            {
                bool? xcp = Answers(device);
                if (xcp.HasValue)
                {
                    _sessions.Add(new BenchSession(this, device, xcp.Value));
                }
            }
        }

        /// <summary>Null when the device does not answer; else whether it answers over XCP.</summary>
        private bool? Answers(BenchDevice device)
        {
            var tcp = Properties as Obtanix.Tcp.NetworkProperties;
            if (tcp != null)
            {
                bool xcp = tcp.SelectedProtocol is Obtanix.Xcp.Tcp.ApplicationProtocolFactory;
                var id = tcp.LastConnectedDeviceIdsForSelectedProtocol == null ? null : tcp.LastConnectedDeviceIdsForSelectedProtocol[0];
                bool found = id != null && string.Equals(id.HostAddress, device.Attribute("Host"), StringComparison.OrdinalIgnoreCase)
                    && id.Port.ToString(CultureInfo.InvariantCulture) == device.Attribute("Port")
                    && device.Speaks(xcp ? "XCP" : "Servlink");
                return found ? xcp : (bool?)null;
            }
            var serial = Properties as ServlinkSerialNetwork.NetworkProperties;
            if (serial != null)
            {
                return device.RunsAt(serial.BaudRateMode) ? false : (bool?)null;
            }
            var can = (CanNetwork.NetworkProperties)Properties;
            if (!device.RunsAt(can.BaudRate))
            {
                return null;
            }
            var xcpProperties = can.CurrentProtocol as XcpProtocolProperties;
            if (xcpProperties == null)
            {
                return false;
            }
            var identifier = xcpProperties.LastConnectedDeviceIdentifiers[0];
            bool matches = identifier.Command.Id.ToString(CultureInfo.InvariantCulture) == device.Attribute("CommandId")
                && identifier.Response.Id.ToString(CultureInfo.InvariantCulture) == device.Attribute("ResponseId");
            return matches ? true : (bool?)null;
        }

        public ISession GetSession(string deviceId)
        {
            return _sessions.FirstOrDefault(s => s.Identifier == deviceId);
        }

        public Device GetDevice(ISession session)
        {
            return ((BenchSession)session).Device;
        }

        public void Dispose()
        {
            foreach (BenchSession session in _sessions)
            {
                session.Dispose();
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>A connection to one bench device.</summary>
    internal class BenchSession : ISession, IDisposable
    {
        internal BenchSession(BenchNetwork network, BenchDevice bench, bool isXcp)
        {
            Network = network;
            Bench = bench;
            IsXcp = isXcp;
            IsConnected = true;
        }

        internal BenchNetwork Network { get; private set; }
        internal BenchDevice Bench { get; private set; }
        internal bool IsXcp { get; private set; }
        internal Device Device { get; set; }

        public string DeviceNetworkId
        {
            get
            {
                return Network.Kind == "TCP/IP" ? Bench.Attribute("Host") + ":" + Bench.Attribute("Port")
                                                : Network.Name + "/" + Bench.Identifier;
            }
        }

        public string Identifier { get { return Bench.Identifier; } }
        public ApplicationIdentifier ApplicationId { get { return new ApplicationIdentifier(Bench.ApplicationId); } }
        public ISidDocument SidDocument { get; internal set; }
        public bool IsConnected { get; private set; }

        public event Action<ISession> Aborted;
        public event Action<ISession> SidRequested;
        public event Action<ISession> Reconnecting;

        /// <summary>The control restarts (after a settings load or a new application) and the
        /// session reconnects to it.</summary>
        internal void Restart()
        {
            if (Reconnecting != null) Reconnecting(this);
        }

        internal void RequestSid()
        {
            if (SidRequested != null) SidRequested(this);
        }

        public void Dispose()
        {
            IsConnected = false;
            Aborted = null;
        }
    }

    /// <summary>The parameters of a connected control, as its SID describes them.</summary>
    internal class DeviceParameterDocument : IParameterDocument
    {
        private readonly BenchSession _session;

        internal DeviceParameterDocument(BenchSession session)
        {
            _session = session;
        }

        internal BenchDevice Bench { get { return _session.Bench; } }
        public ISession Session { get { return _session; } }
        public ISidDocument SidDocument { get { return _session.SidDocument; } }

        public IBasicParameter Parameter(ParameterName name)
        {
            ParameterDescriptor descriptor = SidDocument.ParameterDescriptors[name];
            return descriptor == null || descriptor.IsArray ? null : new BasicParameter(descriptor, descriptor.DefaultValue);
        }

        public IArrayParameter GetArrayParameter(ParameterName name)
        {
            ParameterDescriptor descriptor = SidDocument.ParameterDescriptors[name];
            return descriptor == null || !descriptor.IsArray ? null : new ArrayParameter(descriptor, descriptor.DefaultValue);
        }

        public LookupTableParameter GetTableParameter(ParameterName name)
        {
            var sid = SidDocument as SidDocument;
            LookupTableDescriptor table;
            return sid != null && sid.Tables.TryGetValue(name, out table) ? ParameterBuilder.CreateLookupTableParameter(table, null) : null;
        }

        public IEventStatusParameter GetEventStatusParameter(ParameterName name)
        {
            var sid = SidDocument as SidDocument;
            EventStatusDescriptor log;
            return sid != null && sid.Events.TryGetValue(name, out log) ? new BenchEventParameter(log, Bench) : null;
        }

        public void Save(SaveFinishedDelegate saveFinished, SaveFailedDelegate saveFailed, ISynchronizeInvoke synchronizeObject)
        {
            try
            {
                Bench.Save();
            }
            catch (Exception e)
            {
                Obtanix.DataAccess.Bench.Post(synchronizeObject, () => saveFailed(e.Message));
                return;
            }
            Obtanix.DataAccess.Bench.Post(synchronizeObject, () => saveFinished());
        }

        public void CancelSave()
        {
        }

        public StructureParameter GetStructureParameter(ParameterName name)
        {
            return null;
        }
    }

    internal class BenchRecord : IStructure
    {
        internal BenchRecord(XmlElement record)
        {
            Record = record;
        }

        internal XmlElement Record { get; private set; }
    }

    /// <summary>The event log of a bench device: its Record elements.</summary>
    internal class BenchEventParameter : IEventStatusParameter
    {
        private readonly BenchDevice _bench;

        internal BenchEventParameter(EventStatusDescriptor descriptor, BenchDevice bench)
        {
            Descriptor = descriptor;
            _bench = bench;
        }

        public EventStatusDescriptor Descriptor { get; private set; }
        public event Action<IStructure[]> StatusChanged;

        public TextValue ExtractAttributeValue(IStructure eventData, AttributeDescriptor attribute)
        {
            return new TextValue(((BenchRecord)eventData).Record.GetAttribute(attribute.Name));
        }

        public void UpdateValue()
        {
            IStructure[] records = _bench.EventRecords(Descriptor.Name.EscapedName).Select(r => (IStructure)new BenchRecord(r)).ToArray();
            if (StatusChanged != null) StatusChanged(records);
        }
    }

    /// <summary>The login of a bench device that has a Password.</summary>
    internal class BenchSecurity : IDeviceSecurity
    {
        private readonly BenchDevice _bench;

        internal BenchSecurity(BenchDevice bench)
        {
            _bench = bench;
        }

        public bool IsValidCredentials(object credentials)
        {
            var security = credentials as SecurityCredentials;
            return security != null && security.SecurityLevel >= 1 && security.SecurityLevel <= 4 && security.Password != null;
        }

        public void LogIn(IDictionary<DeviceIdAndSidSpecification, object> credentials, Action succeeded, Action<string> failed)
        {
            var security = (SecurityCredentials)credentials.Values.First();
            if (security.Password == _bench.Attribute("Password"))
            {
                succeeded();
            }
            else
            {
                failed("Invalid password");
            }
        }
    }
}
