/*
 * Builds settings files from a SID or a tool file without a connected control, fills them through
 * Settings, saves them, and checks both the saved XML and the address and byte image that the
 * merge enumerator yields for a programming file. Merge drains that enumerator into a dictionary
 * so a test can assert addresses and raw bytes. The byte order follows the SID: little-endian in
 * the tool test and big-endian in Pump.sid. A saved file is reopened through OpenSettings against
 * the same SID, and the error test pins the exact messages for unknown specifications, groups,
 * settings, values and file versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Obtanix.Automation.Tests
{
    /// <summary>Settings files made, edited, saved and opened without a control.</summary>
    public class OfflineSettingsTests
    {
        private static readonly string Sid = TestBench.Data("Pump.sid");

        /// <summary>
        /// The lambda answers every address with the same identifier. Add throws if the enumerator
        /// yields an address twice, which fails the test.
        /// </summary>
        private static Dictionary<uint, byte[]> Merge(Settings settings, string identifier)
        {
            var merge = new Dictionary<uint, byte[]>();
            IEnumerator<Settings.AddressValuePair> pairs = settings.GetMergeEnumerator(address => identifier);
            while (pairs.MoveNext())
            {
                merge.Add(pairs.Current.Address, pairs.Current.Value);
            }
            return merge;
        }

        [Fact]
        public void CreateSettingsFromAToolTakesEveryKindOfValue()
        {
            string path = TestBench.TempFile(".wset");
            // Only the Setup group is taken from the tool file, so every setting set below must
            // belong to that group.
            using (Settings settings = Tasks.CreateSettings("MixerControl", TestBench.Data("Settings.wstool"), new[] { "Setup" }))
            {
                settings.SetValue("Enabled", true);
                settings.SetValue("Trim", (short)-7);
                settings.SetValue("Count", 70000);
                settings.SetValue("Level", (byte)200);
                settings.SetValue("Speed", (ushort)60000);
                settings.SetValue("Hours", 4000000000u);
                settings.SetValue("Ratio", 0.25f);
                settings.SetValue("Price", 1.5m);
                settings.SetValue("Stamp", new DateTime(2020, 1, 2, 3, 4, 5));
                settings.SetStringValue("Label", "Tank A");
                settings.SetEnumeratedValue("Blend", "Fast");
                settings.SaveToFile(path);

                // Little-endian SID; the derived RatioPercent and the address-less strings are left out.
                Dictionary<uint, byte[]> merge = Merge(settings, "7700-0001");
                // The keys are compared as a sequence, so both the addresses and their order
                // matter; eleven values are set, but only nine addresses appear.
                Assert.Equal(new uint[] { 100, 102, 104, 108, 110, 112, 116, 120, 124 }, merge.Keys);
                // Worked bytes, low byte first: -7 as a short is 0xFFF9, giving F9 FF; 70000 is
                // 0x00011170, giving 70 11 01 00; 0.25f is 0x3E800000, giving 00 00 80 3E.
                Assert.Equal(new byte[] { 0xF9, 0xFF }, merge[102]);
                Assert.Equal(new byte[] { 0x70, 0x11, 0x01, 0x00 }, merge[104]);
                Assert.Equal(new byte[] { 0x00, 0x00, 0x80, 0x3E }, merge[116]);
                // The enumerated Blend value takes a single byte, which holds 2 for "Fast".
                Assert.Equal(new byte[] { 2 }, merge[124]);
            }
            XElement file = XDocument.Load(path).Root;
            Assert.Equal("MixerControl", (string)file.Attribute("Specification"));
            Assert.Equal(new[] { "Setup" }, file.Elements("Group").Select(g => (string)g.Attribute("Name")));
            // The file keeps one Setting element per setting of the group, in file order,
            // including the strings and the date that the merge skipped, so its list is longer
            // than the merge's.
            Assert.Equal(new[] { "True", "-7", "70000", "200", "60000", "4000000000", "0.25", "0", "1.5", "Fast", "Tank A", "01/02/2020 03:04:05" },
                file.Descendants("Setting").Select(s => s.Value));
        }

        [Fact]
        public void OpenSettingsReadsASavedFileBackForItsSid()
        {
            string path = TestBench.TempFile(".wset");
            using (Settings settings = Tasks.CreateSettings("PumpControl", Sid, new[] { "Tuning" }))
            {
                settings.SetValue("Gain", 4f);
                settings.SetEnumeratedValue("Mode", "Auto");
                settings.SaveToFile(path);
            }
            // IsSettingsBasedOnSID is false for a copy of the SID whose specification text was
            // renamed. It is also false when the SID itself is passed as the settings file.
            Assert.True(Tasks.IsSettingsBasedOnSID(path, Sid));
            string otherSid = TestBench.TempFile(".sid");
            File.WriteAllText(otherSid, File.ReadAllText(Sid).Replace("PumpControl", "FanControl"));
            Assert.False(Tasks.IsSettingsBasedOnSID(path, otherSid));
            Assert.False(Tasks.IsSettingsBasedOnSID(Sid, Sid));

            using (Settings opened = Tasks.OpenSettings(path, Sid))
            {
                // The lambda gives an identifier only for address 16 and null elsewhere, and that
                // is enough for a match. A different identifier gives false here and makes
                // GetMergeEnumerator throw with both identifiers in its message.
                Assert.True(opened.IsCompatibleProgrammingFile(address => address == 16 ? "5501-1001" : null));
                Assert.False(opened.IsCompatibleProgrammingFile(address => "5501-2002"));
                Assert.Equal("Programming file SID identifier (5501-2002) does not match SID (5501-1001).",
                    Assert.Throws<Exception>(() => opened.GetMergeEnumerator(address => "5501-2002")).Message);

                // Big-endian SID: Gain, Steps, Mode, Curve, then Map's index and output arrays.
                Dictionary<uint, byte[]> merge = Merge(opened, "5501-1001");
                // Gain 4f is 0x40800000, written high byte first. Steps, never set here, still
                // gives 00 03, and Map's output array is six zero bytes.
                Assert.Equal(new uint[] { 32, 36, 38, 40, 48, 54 }, merge.Keys);
                Assert.Equal(new byte[] { 0x40, 0x80, 0x00, 0x00 }, merge[32]);
                Assert.Equal(new byte[] { 0x00, 0x03 }, merge[36]);
                Assert.Equal(new byte[] { 2 }, merge[38]);
                Assert.Equal(new byte[6], merge[54]);
            }
        }

        [Fact]
        public void OfflineSettingsReportTheirErrors()
        {
            // An unknown specification and a tool path that was never created are both refused
            // with ArgumentException before any Settings object exists.
            Assert.Equal("No SID files that support the SID specification found",
                Assert.Throws<ArgumentException>(() => Tasks.CreateSettings("FanControl", Sid)).Message);
            Assert.Equal("Invalid file path", Assert.Throws<ArgumentException>(() => Tasks.CreateSettings("MixerControl", TestBench.TempFile(".wstool"))).Message);
            // Without a group list no setting is reachable, so a setting the SID defines is "not
            // found". Flow, which the SID lacks, gets "Setting descriptor not found" instead.
            using (Settings noGroups = Tasks.CreateSettings("PumpControl", Sid))
            {
                Assert.Equal("Setting not found: Gain", Assert.Throws<Exception>(() => noGroups.SetValue("Gain", 1f)).Message);
            }

            using (Settings settings = Tasks.CreateSettings("PumpControl", Sid, new[] { "Tuning" }))
            {
                // 20 lies outside Gain's allowed values and Fast is not one of Mode's values; each
                // message names both the value and the setting.
                Assert.Equal("Value 20 is not valid for setting Gain.", Assert.Throws<Exception>(() => settings.SetValue("Gain", 20f)).Message);
                Assert.Equal("Value Fast is not valid for setting Mode.", Assert.Throws<Exception>(() => settings.SetEnumeratedValue("Mode", "Fast")).Message);
                Assert.Equal("Setting descriptor not found: Flow", Assert.Throws<Exception>(() => settings.SetValue("Flow", 1)).Message);
            }

            string path = TestBench.TempFile(".wset");
            // Version 15 is refused, and a version 16 file is still refused when its Specification
            // differs from the SID's.
            File.WriteAllText(path, "<Settings Version='15' Specification='PumpControl'/>");
            Assert.Equal("Settings file version is not supported", Assert.Throws<InvalidOperationException>(() => Tasks.OpenSettings(path, Sid)).Message);
            File.WriteAllText(path, "<Settings Version='16' Specification='FanControl'/>");
            Assert.Equal("The settings file and SID document are not compatible",
                Assert.Throws<InvalidOperationException>(() => Tasks.OpenSettings(path, Sid)).Message);
        }
    }
}
