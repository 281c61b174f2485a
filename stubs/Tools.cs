// Stand-in for the outside tool specification generator (namespace
// Obtanix.ToolKit.ToolSpecification) and SID builder (namespace Obtanix.SidBuilder), over the plain
// XML tool, SID project and text object files described in the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.ToolKit.ToolSpecification
{
    /// <summary>
    /// Lists a tool file's SIDs: a Tool element (the tool's name) holding one Sid element
    /// (specification, identifier) per SID, with its groups and their parameters, arrays, tables
    /// and events.
    /// </summary>
    public class ToolSpecificationGenerator
    {
        private readonly Stream _toolStream;
        private readonly string _toolPath;

        public ToolSpecificationGenerator(Stream toolStream, string toolPath)
        {
            _toolStream = toolStream;
            _toolPath = toolPath;
        }

        public XmlDocument ToolSpecification { get; private set; }

        /// <summary>Reads the tool from the stream, which it then closes, and builds the specification.</summary>
        public void Generate()
        {
            var tool = new XmlDocument();
            using (_toolStream)
            {
                tool.Load(_toolStream);
            }
            var specification = new XmlDocument();
            string name = tool.DocumentElement.GetAttribute("Name");
            XmlElement root = Add(specification, "Tool", "Name", name.Length > 0 ? name : Path.GetFileNameWithoutExtension(_toolPath));
            foreach (XmlElement sidElement in tool.DocumentElement.SelectNodes("Sid"))
            {
                var sid = new SidDocument(sidElement);
                XmlElement sidNode = Add(root, "Sid", "Specification", sid.Specification, "Identifier", sid.Identifier.ToString());
                foreach (GroupDescriptor group in sid.GroupDescriptors.Values)
                {
                    XmlElement groupNode = Add(sidNode, "Group", "Name", group.Name);
                    foreach (ParameterName parameterName in group.ParameterNames)
                    {
                        AddItem(groupNode, sid, parameterName);
                    }
                }
            }
            ToolSpecification = specification;
        }

        private static void AddItem(XmlElement group, SidDocument sid, ParameterName name)
        {
            ParameterDescriptor parameter = sid.ParameterDescriptors[name];
            LookupTableDescriptor table;
            EventStatusDescriptor eventStatus;
            if (parameter != null)
            {
                DataTypeDescriptor type = parameter.Type;
                var bitField = type as BitFieldDataTypeDescriptor;
                ParameterName baseName = bitField != null ? bitField.BaseParameterName
                    : parameter.ExpressionDescriptor != null ? parameter.ExpressionDescriptor.ParameterName : null;
                Add(group, parameter.IsArray ? "Array" : "Parameter", "Name", name.ToString(), "Type", type.Type,
                    "Length", parameter.IsArray ? Text(type.Length) : null,
                    "Values", type.Values.Length > 0 ? string.Join(",", type.Values) : null,
                    "Min", Text(type.Min), "Max", Text(type.Max), "Default", parameter.Default,
                    "Base", baseName == null ? null : baseName.ToString(),
                    "ReadOnly", Text(parameter.IsReadOnly), "Setting", Text(parameter.IsSetting));
            }
            else if (sid.Tables.TryGetValue(name, out table))
            {
                DataTypeDescriptor type = table.OutputArrayDescriptor.Type;
                Add(group, "Table", "Name", name.ToString(), "Type", type.Type, "Length", Text(type.Length),
                    "Indexes", Text(table.IndexArrayDescriptors.Count),
                    "ReadOnly", Text(table.IsReadOnly), "Setting", Text(table.IsSetting));
            }
            else if (sid.Events.TryGetValue(name, out eventStatus))
            {
                XmlElement eventNode = Add(group, "Event", "Name", name.ToString());
                foreach (AttributeDescriptor attribute in eventStatus.Attributes)
                {
                    Add(eventNode, "Attribute", "Name", attribute.Name, "Type", ((DataTypeDescriptor)attribute.DataTypeDescriptor).Type);
                }
            }
        }

        private static string Text(object value)
        {
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();
        }

        /// <summary>Appends an element with the given name/value attribute pairs; null values are left out.</summary>
        private static XmlElement Add(XmlNode parent, string name, params string[] attributes)
        {
            XmlDocument document = parent as XmlDocument ?? parent.OwnerDocument;
            XmlElement element = document.CreateElement(name);
            for (int i = 0; i < attributes.Length; i += 2)
            {
                if (attributes[i + 1] != null) element.SetAttribute(attributes[i], attributes[i + 1]);
            }
            parent.AppendChild(element);
            return element;
        }
    }
}

namespace Obtanix.SidBuilder
{
    /// <summary>
    /// A SID project: a Sid element whose parameters, arrays and tables may carry Symbol="name".
    /// The object file maps each symbol to its address, one "name address" a line (decimal or 0x hex).
    /// </summary>
    public class SidProjectDocument
    {
        private readonly string _projectFile;
        private readonly XmlDocument _project;

        private SidProjectDocument(string projectFile, XmlDocument project)
        {
            _projectFile = projectFile;
            _project = project;
        }

        public bool HasChanged { get; private set; }

        /// <summary>Reads the project and sets each symbol's address from the object file.</summary>
        public static SidProjectDocument Create(string projectFile, string objectFile, ICollection<string> warnings)
        {
            var project = new XmlDocument();
            project.Load(projectFile);
            if (project.DocumentElement.Name != "Sid")
            {
                throw new FormatException("Not a SID project: " + projectFile);
            }
            var addresses = new Dictionary<string, uint>();
            foreach (string line in File.ReadAllLines(objectFile))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0) continue;
                if (fields.Length != 2)
                {
                    throw new FormatException("Invalid object file line: " + line);
                }
                addresses[fields[0]] = ParseAddress(fields[1]);
            }
            var document = new SidProjectDocument(projectFile, project);
            foreach (XmlElement element in project.SelectNodes("//*[@Symbol]"))
            {
                string symbol = element.GetAttribute("Symbol");
                uint address;
                if (!addresses.TryGetValue(symbol, out address))
                {
                    warnings.Add(string.Format("Symbol {0} of {1} is not in the object file.", symbol, element.GetAttribute("Name")));
                    continue;
                }
                if (SidDocument.ReadAddress(element, "Address") != address)
                {
                    element.SetAttribute("Address", address.ToString(CultureInfo.InvariantCulture));
                    document.HasChanged = true;
                }
            }
            return document;
        }

        public void Save()
        {
            _project.Save(_projectFile);
        }

        /// <summary>Writes the SID beside the project, with extension .sid.</summary>
        public void WriteToSidFile()
        {
            _project.Save(Path.ChangeExtension(_projectFile, ".sid"));
        }

        private static uint ParseAddress(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : uint.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
