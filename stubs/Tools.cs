// Stand-in for the outside tool specification generator (namespace
// Obtanix.ToolKit.ToolSpecification) and SID builder (namespace Obtanix.SidBuilder), over the plain
// XML tool, SID project and text object files described in the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Obtanix.ToolKit.ToolSpecification
{
    public class ToolSpecificationGenerator
    {
        public ToolSpecificationGenerator(Stream toolStream, string toolPath) { throw new NotImplementedException(); }
        public void Generate() { throw new NotImplementedException(); }
        public XmlDocument ToolSpecification { get { throw new NotImplementedException(); } }
    }
}

namespace Obtanix.SidBuilder
{
    public class SidProjectDocument
    {
        public static SidProjectDocument Create(string projectFile, string objectFile, ICollection<string> warnings) { throw new NotImplementedException(); }
        public bool HasChanged { get { throw new NotImplementedException(); } }
        public void Save() { throw new NotImplementedException(); }
        public void WriteToSidFile() { throw new NotImplementedException(); }
    }
}
