// Stand-in for the outside SID document model (namespace Obtanix.Sid): reads the plain XML SID
// format described in the README (a <Sid> element with groups of parameters, arrays, tables and
// events) into descriptors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    public class ApplicationIdentifier
    {
        private readonly string _id;

        internal ApplicationIdentifier(string id)
        {
            _id = id ?? string.Empty;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ApplicationIdentifier;
            return other != null && other._id == _id;
        }

        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }

        public override string ToString()
        {
            return _id;
        }
    }

    /// <summary>Parameter and array descriptors by name; an unknown name gives null.</summary>
    public class ParameterDescriptorCollection : Dictionary<ParameterName, ParameterDescriptor>
    {
        public new ParameterDescriptor this[ParameterName name]
        {
            get
            {
                ParameterDescriptor descriptor;
                return TryGetValue(name, out descriptor) ? descriptor : null;
            }
        }
    }

    public interface ISidDocument
    {
        ParameterDescriptorCollection ParameterDescriptors { get; }
        IDictionary<string, GroupDescriptor> GroupDescriptors { get; }
        bool IsMostSignificantByteFirst { get; }
        uint? IdentifierAddress { get; }
        ApplicationIdentifier Identifier { get; }
        string Specification { get; }
    }

    public interface ISidDocumentProvider
    {
        ISidDocument GetSidDocument(ApplicationIdentifier applicationId);
        List<ISidDocument> GetFirstCompatibleSidDocuments(string[] specifications);
    }

    public class SidDocument : ISidDocument, IDisposable
    {
        private readonly ParameterDescriptorCollection _parameters = new ParameterDescriptorCollection();
        private readonly Dictionary<string, GroupDescriptor> _groups = new Dictionary<string, GroupDescriptor>();

        public SidDocument(string path)
            : this(Load(path))
        {
        }

        internal SidDocument(XmlElement sid)
        {
            Specification = sid.GetAttribute("Specification");
            Identifier = new ApplicationIdentifier(sid.GetAttribute("Identifier"));
            IdentifierAddress = ReadAddress(sid, "IdentifierAddress");
            IsMostSignificantByteFirst = sid.GetAttribute("MostSignificantByteFirst") != "false";
            Tables = new Dictionary<ParameterName, LookupTableDescriptor>();
            Events = new Dictionary<ParameterName, EventStatusDescriptor>();
            foreach (XmlElement group in sid.SelectNodes("Group"))
            {
                var groupDescriptor = new GroupDescriptor(group.GetAttribute("Name"));
                _groups[groupDescriptor.Name] = groupDescriptor;
                foreach (XmlElement item in group.ChildNodes.OfType())
                {
                    var name = new ParameterName(item.GetAttribute("Name"));
                    groupDescriptor.ParameterNames.Add(name);
                    switch (item.Name)
                    {
                        case "Parameter":
                        case "Array":
                            _parameters.Add(name, ReadParameter(item, groupDescriptor.Name));
                            break;
                        case "Table":
                            Tables[name] = ReadTable(item, groupDescriptor.Name);
                            break;
                        case "Event":
                            var attributes = new List<AttributeDescriptor>();
                            foreach (XmlElement attribute in item.SelectNodes("Attribute"))
                            {
                                attributes.Add(new AttributeDescriptor(attribute.GetAttribute("Name"), ReadType(attribute, 0)));
                            }
                            Events[name] = new EventStatusDescriptor(name, attributes);
                            break;
                    }
                }
            }
        }

        public ParameterDescriptorCollection ParameterDescriptors { get { return _parameters; } }
        public IDictionary<string, GroupDescriptor> GroupDescriptors { get { return _groups; } }
        public bool IsMostSignificantByteFirst { get; private set; }
        public uint? IdentifierAddress { get; private set; }
        public ApplicationIdentifier Identifier { get; private set; }
        public string Specification { get; private set; }
        internal Dictionary<ParameterName, LookupTableDescriptor> Tables { get; private set; }
        internal Dictionary<ParameterName, EventStatusDescriptor> Events { get; private set; }

        public void Dispose()
        {
        }

        private static XmlElement Load(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            if (document.DocumentElement.Name != "Sid")
            {
                throw new FormatException("Not a SID file: " + path);
            }
            return document.DocumentElement;
        }

        internal static uint? ReadAddress(XmlElement element, string attribute)
        {
            string text = element.GetAttribute(attribute);
            return text.Length == 0 ? (uint?)null : uint.Parse(text, CultureInfo.InvariantCulture);
        }

        private static double? ReadNumber(XmlElement element, string attribute)
        {
            string text = element.GetAttribute(attribute);
            return text.Length == 0 ? (double?)null : double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static DataTypeDescriptor ReadType(XmlElement element, int length)
        {
            string values = element.GetAttribute("Values");
            return new DataTypeDescriptor(element.GetAttribute("Type"), values.Length == 0 ? null : values.Split(','),
                ReadNumber(element, "Min"), ReadNumber(element, "Max"), length);
        }

        private static bool IsSetting(XmlElement element)
        {
            return element.GetAttribute("ReadOnly") != "true" && element.GetAttribute("Setting") != "false";
        }

        private static ParameterDescriptor ReadParameter(XmlElement element, string group)
        {
            var name = new ParameterName(element.GetAttribute("Name"));
            string baseName = element.GetAttribute("Base");
            bool isSetting = IsSetting(element);
            IDataTypeDescriptor type;
            ExpressionDescriptor expression = null;
            if (element.GetAttribute("Type") == "Bit")
            {
                type = new BitFieldDataTypeDescriptor(new ParameterName(baseName), int.Parse(element.GetAttribute("Bit")));
                isSetting = false;
            }
            else
            {
                string length = element.GetAttribute("Length");
                type = ReadType(element, length.Length == 0 ? 0 : int.Parse(length));
                if (baseName.Length > 0)
                {
                    expression = new ExpressionDescriptor(new ParameterName(baseName), ReadNumber(element, "Scale") ?? 1,
                        ReadNumber(element, "Offset") ?? 0);
                }
            }
            string defaultText = element.HasAttribute("Default") ? element.GetAttribute("Default") : null;
            return new ParameterDescriptor(name, type, defaultText, ReadAddress(element, "Address"),
                element.GetAttribute("ReadOnly") == "true", isSetting, expression, group);
        }

        private static LookupTableDescriptor ReadTable(XmlElement element, string group)
        {
            string name = element.GetAttribute("Name");
            int length = int.Parse(element.GetAttribute("Length"));
            string indexes = element.GetAttribute("Indexes");
            int indexCount = indexes.Length == 0 ? 1 : int.Parse(indexes);
            uint? address = ReadAddress(element, "Address");
            bool readOnly = element.GetAttribute("ReadOnly") == "true";
            bool isSetting = IsSetting(element);
            var type = ReadType(element, length);
            uint size = (uint)(length * ElementSize(type.Type));
            var indexArrays = new List<ParameterDescriptor>();
            for (int i = 0; i < indexCount; i++)
            {
                indexArrays.Add(new ParameterDescriptor(new ParameterName(name + ".Index" + (i + 1)), type, null,
                    address + (uint)i * size, readOnly, isSetting, null, group));
            }
            var output = new ParameterDescriptor(new ParameterName(name + ".Output"), type, null,
                address + (uint)indexCount * size, readOnly, isSetting, null, group);
            return new LookupTableDescriptor(new ParameterName(name), indexArrays, output, readOnly, isSetting, group);
        }

        private static int ElementSize(string type)
        {
            switch (type)
            {
                case "Int16": case "UInt16": return 2;
                case "Int32": case "UInt32": case "Float32": return 4;
                default: return 1;
            }
        }
    }

    /// <summary>The SID of a control met while programming it, which has no descriptors.</summary>
    public class NullSidDocument : ISidDocument
    {
        private readonly ParameterDescriptorCollection _parameters = new ParameterDescriptorCollection();
        private readonly Dictionary<string, GroupDescriptor> _groups = new Dictionary<string, GroupDescriptor>();

        public NullSidDocument(ApplicationIdentifier identifier)
        {
            Identifier = identifier;
        }

        public ParameterDescriptorCollection ParameterDescriptors { get { return _parameters; } }
        public IDictionary<string, GroupDescriptor> GroupDescriptors { get { return _groups; } }
        public bool IsMostSignificantByteFirst { get { return true; } }
        public uint? IdentifierAddress { get { return null; } }
        public ApplicationIdentifier Identifier { get; private set; }
        public string Specification { get { return string.Empty; } }
    }

    internal static class XmlExtensions
    {
        internal static IEnumerable<XmlElement> OfType(this XmlNodeList nodes)
        {
            foreach (XmlNode node in nodes)
            {
                var element = node as XmlElement;
                if (element != null) yield return element;
            }
        }
    }
}
