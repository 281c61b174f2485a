/*
 * Exercises settings files against a connected device. It covers saving the device's values to a
 * file, comparing the device with a file, loading a file into the device, and keeping values
 * across a reconnect with SaveToNonvolatileMemory. Connect opens a Servlink TCP session with
 * Pump.sid. WriteSettings writes a minimal version 16 file with one Tuning group, so load tests
 * can choose its specification and values. The last test runs the same save, compare and load
 * cycle through the deprecated Tasks methods on a serial port, editing the saved file offline in
 * between.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Obtanix.Automation.Tests
{
    /// <summary>Saving to nonvolatile memory, loading, saving and comparing settings, and the deprecated settings tasks, on bench devices.</summary>
    public class SettingsTests
    {
        private static readonly string Sid = TestBench.Data("Pump.sid");

        public SettingsTests()
        {
            // Each test instance starts from a fresh bench copy, so writes to Gain or Steps do not
            // carry over into other tests.
            TestBench.Use();
        }

        private static Session Connect(IpNetwork network)
        {
            return network.CreateServlinkTcpSession("localhost", Sid, "service", 2);
        }

        /// <summary>
        /// The specification and preload message go straight into attribute text, and the settings
        /// markup goes inside the single Tuning group. Identifier is fixed to the value that
        /// Pump.sid sessions report.
        /// </summary>
        private static string WriteSettings(string specification, string settings, string preloadMessage = "")
        {
            string path = TestBench.TempFile(".wset");
            File.WriteAllText(path, "<Settings Version='16' Specification='" + specification + "' Identifier='5501-1001' Notes=''"
                + " PreloadMessage='" + preloadMessage + "'><Group Name='Tuning'>" + settings + "</Group></Settings>");
            return path;
        }

        private static string Setting(XElement file, string name)
        {
            // Single fails the test if the file has no Setting of that name or has more than one.
            return file.Descendants("Setting").Single(s => (string)s.Attribute("Name") == name).Value;
        }

        private static float Gain(Session session)
        {
            // The cast assumes Data holds a boxed float for Gain.
            return (float)session.ReadValues(new[] { "Gain" })[0].Data;
        }

        [Fact]
        public void SaveToNonvolatileMemoryKeepsOnlyTheValuesWrittenBeforeIt()
        {
            using (IpNetwork network = Tasks.CreateIpNetwork())
            using (Session session = Connect(network))
            {
                // Gain is written before the save and Steps only after it, and the session then
                // closes with both written.
                session.WriteValues(new[] { "Gain" }, new[] { "4" });
                session.SaveToNonvolatileMemory();
                session.WriteValues(new[] { "Steps" }, new[] { "9" });
            }
            using (IpNetwork network = Tasks.CreateIpNetwork())
            using (Session session = Connect(network))
            {
                Value[] values = session.ReadValues(new[] { "Gain", "Steps" });
                // After reconnecting, Gain 4 survives while Steps is back to 3, so only the value
                // written before SaveToNonvolatileMemory outlasts the session.
                Assert.Equal(4f, values[0].Data);
                Assert.Equal((short)3, values[1].Data);
            }
        }

        [Fact]
        public void SaveSettingsWritesAllGroupsAndDeviceSettingsMatchComparesWithThem()
        {
            string path = TestBench.TempFile(".wset");
            using (IpNetwork network = Tasks.CreateIpNetwork())
            using (Session session = Connect(network))
            {
                // Null groups means every group is saved; the third argument becomes the file's
                // Notes attribute.
                session.SaveSettings(path, null, "Before the service");
                XElement file = XDocument.Load(path).Root;
                Assert.Equal("PumpControl", (string)file.Attribute("Specification"));
                Assert.Equal("Before the service", (string)file.Attribute("Notes"));
                // Arrays are saved comma-separated. A lookup table is saved as its index values, a
                // semicolon, then its output values. The derived GainPercent is saved alongside
                // Gain.
                Assert.Equal(new[] { "2.5", "250", "3", "1,2,3,4", "0,50,100;1,2,3" },
                    new[] { "Gain", "GainPercent", "Steps", "Curve", "Map" }.Select(name => Setting(file, name)));
                // The read-only Serial is left out of the file.
                Assert.DoesNotContain(file.Descendants("Setting"), s => (string)s.Attribute("Name") == "Serial");

                // The comparison works with a group list or with null. After Gain changes to 3,
                // the device no longer matches the file's 2.5.
                Assert.True(session.DeviceSettingsMatch(path, new[] { "Tuning" }));
                session.WriteValues(new[] { "Gain" }, new[] { "3" });
                Assert.False(session.DeviceSettingsMatch(path, null));
            }
        }

        [Fact]
        public void SaveSettingsAndDeviceSettingsMatchRefuseUnknownGroupsAndOtherFiles()
        {
            string path = TestBench.TempFile(".wset");
            using (IpNetwork network = Tasks.CreateIpNetwork())
            using (Session session = Connect(network))
            {
                // Group names are checked before anything is written, so the failed call leaves no
                // file.
                Assert.Equal("Invalid group name: Nope",
                    Assert.Throws<Exception>(() => session.SaveSettings(path, new[] { "Tuning", "Nope" }, "")).Message);
                Assert.False(File.Exists(path));
                session.SaveSettings(path, new[] { "Tuning" }, "");

                Assert.Equal("Invalid group name: Nope", Assert.Throws<Exception>(() => session.DeviceSettingsMatch(path, new[] { "Nope" })).Message);
                // With several unknown names, only the first is named.
                Assert.Equal("Invalid group name: Nope",
                    Assert.Throws<Exception>(() => session.DeviceSettingsMatch(path, new[] { "Nope", "Gone" })).Message);
                // A SID passed where a settings file is expected fails with its path in the
                // message, and the file saved above still matches afterwards.
                Assert.StartsWith("Error reading the settings file: " + Sid,
                    Assert.Throws<ArgumentException>(() => session.DeviceSettingsMatch(Sid, null)).Message);
                Assert.True(session.DeviceSettingsMatch(path, new[] { "Tuning" }));
            }
        }

        [Fact]
        public void LoadSettingsPutsTheFileValuesIntoTheControl()
        {
            // The file gives Gain and its derived GainPercent agreeing values, 7.5 and 750, and
            // carries a preload message. True is the strict flag that the next test checks.
            string path = WriteSettings("PumpControl", "<Setting Name='Gain'>7.5</Setting><Setting Name='GainPercent'>750</Setting>"
                + "<Setting Name='Curve'>5,6,7,8</Setting><Setting Name='Map'>1,2,3;4,5,6</Setting>", "Stop the pump first.");
            using (IpNetwork network = Tasks.CreateIpNetwork())
            using (Session session = Connect(network))
            {
                session.LoadSettings(path, true);

                Assert.Equal(7.5f, Gain(session));
                // Array and table values come back element by element as IConvertible: bytes for
                // Curve and shorts for both of Map's arrays.
                Assert.Equal(new IConvertible[] { (byte)5, (byte)6, (byte)7, (byte)8 }, session.ReadArrays(new[] { "Curve" })[0].Data);
                LookupTableValue map = session.ReadLookupTables(new[] { "Map" })[0];
                Assert.Equal(new IConvertible[] { (short)1, (short)2, (short)3 }, map.IndexArray[0]);
                Assert.Equal(new IConvertible[] { (short)4, (short)5, (short)6 }, map.OutputArray);
            }
        }

        [Fact]
        public void LoadSettingsRefusesMissingFilesAndWhenStrictFilesForOtherControls()
        {
            // One file names another specification, and the other adds Flow, a setting the device
            // lacks.
            string other = WriteSettings("FanControl", "<Setting Name='Gain'>6</Setting>");
            string unknown = WriteSettings("PumpControl", "<Setting Name='Gain'>7</Setting><Setting Name='Flow'>1</Setting>");
            using (IpNetwork network = Tasks.CreateIpNetwork())
            using (Session session = Connect(network))
            {
                Assert.Equal("Invalid file path",
                    Assert.Throws<ArgumentException>(() => session.LoadSettings(TestBench.TempFile(".wset"), true)).Message);
                Assert.StartsWith("Failed to load settings: ", Assert.Throws<Exception>(() => session.LoadSettings(other, true)).Message);
                Assert.StartsWith("Failed to load settings: ", Assert.Throws<Exception>(() => session.LoadSettings(unknown, true)).Message);
                // A refused strict load writes nothing: Gain stays 2.5 although each file holds a
                // new Gain.
                Assert.Equal(2.5f, Gain(session));

                // Without strict checking, the FanControl file still loads its Gain 6. The unknown
                // Flow is passed over while Gain 7 is written.
                session.LoadSettings(other, false);
                Assert.Equal(6f, Gain(session));
                session.LoadSettings(unknown, false);
                Assert.Equal(7f, Gain(session));
            }
        }

#pragma warning disable 618
        [Fact]
        public void DeprecatedTasksSaveLoadAndMatchSettingsThroughASerialNetwork()
        {
            string saved = TestBench.TempFile(".wset");
            string edited = TestBench.TempFile(".wset");
            // Each deprecated call takes the port, device number and SID again instead of a
            // session; null selects all groups, as in Session.SaveSettings.
            Tasks.SaveSettings(saved, "COM1", "2", Sid, null, "service", 2, "Serial");
            Assert.True(Tasks.DeviceSettingsMatch(saved, "COM1", "2", Sid, new[] { "Tuning" }, "service", 2));
            using (Settings settings = Tasks.OpenSettings(saved, Sid))
            {
                // Gain changes only in the file, and the device keeps its saved value until
                // LoadSettings runs.
                settings.SetValue("Gain", 6f);
                settings.SaveToFile(edited);
            }

            Tasks.LoadSettings(edited, "COM1", "2", Sid, true, "service", 2);
            Assert.True(Tasks.DeviceSettingsMatch(edited, "COM1", "2", Sid, null, "service", 2));
            // After the load the edited file matches, and the first save no longer does because
            // its Gain differs.
            Assert.False(Tasks.DeviceSettingsMatch(saved, "COM1", "2", Sid, null, "service", 2));
        }
#pragma warning restore 618
    }
}
