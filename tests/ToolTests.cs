/*
 * Checks three tool-level tasks: the XML that CreateToolSpecification builds from a .wstool file,
 * BuildSid turning a SID project and an object file into a SID, and StartTraceLog sending library
 * trace output to a file. BuildSid works on temporary copies of the project and object files
 * because a successful build saves the project in place. Addresses reads the Address attribute of
 * every child of every Group, so the project and the SID can be compared before and after the
 * build.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Obtanix.Automation.Tests
{
    public class ToolTests
    {
        [Fact]
        public void CreateToolSpecificationListsEachSidWithItsGroupsAndParameters()
        {
#pragma warning disable 618
            XmlDocument specification = Tasks.CreateToolSpecification(TestBench.Data("Tools.wstool"));
#pragma warning restore 618

            XmlElement tool = specification.DocumentElement;
            Assert.Equal("Pump Tools", tool.GetAttribute("Name"));
            // Each SID appears as a Sid element carrying its specification and identifier, in the
            // order asserted here.
            Assert.Equal(new[] { "PumpControl/5501-1001", "FanControl/6601-1001" },
                tool.SelectNodes("Sid").Cast<XmlElement>().Select(s => s.GetAttribute("Specification") + "/" + s.GetAttribute("Identifier")));
            XmlNode pump = tool.SelectSingleNode("Sid[@Specification='PumpControl']");
            // Parameters, arrays, tables, events and event attributes each have their own element
            // name, so the XPath queries reach them by kind.
            Assert.Equal("Float32", pump.SelectSingleNode("Group[@Name='Tuning']/Parameter[@Name='Gain']/@Type").Value);
            Assert.Equal("Gain", pump.SelectSingleNode("Group/Parameter[@Name='GainPercent']/@Base").Value);
            Assert.Equal("4", pump.SelectSingleNode("Group/Array[@Name='Curve']/@Length").Value);
            Assert.Equal("1", pump.SelectSingleNode("Group/Table[@Name='Map']/@Indexes").Value);
            Assert.Equal("Off,Auto", pump.SelectSingleNode("Group[@Name='Status']/Parameter[@Name='Mode']/@Values").Value);
            Assert.Equal("UInt16", pump.SelectSingleNode("Group/Event[@Name='Alarms']/Attribute[@Name='Code']/@Type").Value);
            Assert.Equal("1500", tool.SelectSingleNode("Sid[@Specification='FanControl']/Group[@Name='Speed']/Parameter[@Name='Rpm']/@Default").Value);
        }

        [Fact]
        public void BuildSidRefusesUnsavedChangesThenSavesTheProjectAndWritesTheSid()
        {
            string project = TestBench.TempFile(".sidproj");
            string objectFile = TestBench.TempFile(".obj");
            File.Copy(TestBench.Data("Build.sidproj"), project);
            File.Copy(TestBench.Data("Build.obj"), objectFile);
            string sid = Path.ChangeExtension(project, ".sid");

            // With false, the build stops when the object file would change the project, writes no
            // SID and leaves the project's addresses as they were.
            Exception refused = Assert.Throws<Exception>(() => Tasks.BuildSid(project, objectFile, false));
            Assert.Equal(string.Format("Failed to create SID using projectFile={0}; objectFile={1}.  The object file caused changes" +
                " to the SID project that need to be reviewed and saved before a SID is built.  Open and save the project manually.",
                project, objectFile), refused.Message);
            Assert.False(File.Exists(sid));
            Assert.Equal(new[] { "32", "", "40" }, Addresses(project));

            // With true, the changes are saved into the project and the SID is built from it; the
            // one warning returned names g_steps.
            ICollection<string> warnings = Tasks.BuildSid(project, objectFile, true);

            Assert.Contains("g_steps", Assert.Single(warnings));
            // The addresses move from 32 and 40 to 36 and 64 in both files, and the middle element
            // still has no Address.
            Assert.Equal(new[] { "36", "", "64" }, Addresses(sid));
            Assert.Equal(new[] { "36", "", "64" }, Addresses(project));
        }

        [Fact]
        public void StartTraceLogWritesTheLibraryTraceLinesToTheFile()
        {
            TestBench.Use();
            string log = TestBench.TempFile(".log");
            // Trace.Listeners is shared by the whole process, so the listener that StartTraceLog
            // adds is found as the only one not present before.
            var before = Trace.Listeners.Cast<TraceListener>().ToList();

            Tasks.StartTraceLog(log);
            TraceListener listener = Trace.Listeners.Cast<TraceListener>().Single(l => !before.Contains(l));
            try
            {
                using (IpNetwork network = Tasks.CreateIpNetwork())
                using (network.CreateServlinkTcpSession("localhost", TestBench.Data("Pump.sid"), "service", 2))
                {
                }
            }
            finally
            {
                // Removing and closing the listener in finally keeps later tests out of this log,
                // and the listener is closed before the file is read.
                Trace.Listeners.Remove(listener);
                listener.Close();
            }

            // Opening one session is enough to put a line containing "Connected" into the log.
            Assert.Contains("Connected", File.ReadAllText(log));
        }

        /// <summary>
        /// GetAttribute returns an empty string for a missing attribute, so elements without an
        /// Address give "".
        /// </summary>
        private static string[] Addresses(string sidFile)
        {
            var document = new XmlDocument();
            document.Load(sidFile);
            return document.SelectNodes("/Sid/Group/*").Cast<XmlElement>().Select(e => e.GetAttribute("Address")).ToArray();
        }
    }
}
