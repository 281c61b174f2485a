using System;
using System.Globalization;
using Xunit;

namespace Obtanix.Automation.Tests
{
    /// <summary>
    /// Tests array, lookup table and event-log access on the session that ConnectedTest opens.
    /// Reads and writes take a batch of names, and each entry gets its own result: an ErrorMessage
    /// on the returned value, or a string in the returned errors array where "" means success. An
    /// unknown or wrong-kind name therefore fails only its own entry. Writes are checked by reading
    /// the values back. Event reads are the exception: they throw ArgumentException for a bad name.
    /// </summary>
    public class ArrayTableEventTests : ConnectedTest
    {
        [Fact]
        public void ArraysAreReadAndWritten()
        {
            // Gain is asked for as an array but is not one, so only the third entry carries an
            // error and the other two still read.
            ArrayValue[] arrays = _session.ReadArrays(new[] { "Curve", "History", "Gain" });
            Assert.Equal("1, 2, 3, 4", arrays[0].ToString());
            Assert.Equal(new IConvertible[] { (short)7, (short)8 }, arrays[1].Data);
            Assert.Equal("Array parameter cannot be found or is not a supported type.", arrays[2].ErrorMessage);

            // The errors come back in the order of the names. History is refused as read-only,
            // Nope is unknown, and Curve is written (""), as the read-back confirms.
            string[] errors = _session.WriteArrays(new[] { "History", "Nope", "Curve" },
                new[] { new[] { "1", "2" }, new[] { "1" }, new[] { "9", "8", "7", "6" } });
            Assert.Equal(new[] { "Parameter is read-only.", "Parameter cannot be found or is not a supported type.", "" }, errors);
            Assert.Equal("9, 8, 7, 6", _session.ReadArrays(new[] { "Curve" })[0].ToString());
        }

        [Fact]
        public void ArrayElementsThatDoNotFitAreRefused()
        {
            // The value 300 makes the whole Curve write fail, so none of its four elements are
            // taken.
            string[] errors = _session.WriteArrays(new[] { "Curve", "Map" }, new[] { new[] { "1", "2", "300", "4" }, new[] { "1" } });
            Assert.Equal(new[] { "Value 300 is not valid for Curve.", "Parameter cannot be found or is not a supported type." }, errors);
            // The count must match the array's length exactly: 2 values for a 4-element Curve is
            // refused.
            errors = _session.WriteArrays(new[] { "Curve" }, new[] { new[] { "1", "2" } });
            Assert.Equal("Curve takes 4 values, not 2.", errors[0]);
            // Curve still reads its starting values, so neither refused write changed it.
            Assert.Equal("1, 2, 3, 4", _session.ReadArrays(new[] { "Curve" })[0].ToString());
        }

        [Fact]
        public void LookupTablesAreReadAndWritten()
        {
            LookupTableValue[] tables = _session.ReadLookupTables(new[] { "Map", "Curve" });
            // IndexArray holds one array per index. Map has a single index with three short
            // values, matching its three outputs.
            Assert.Equal(new IConvertible[] { (short)0, (short)50, (short)100 }, tables[0].IndexArray[0]);
            Assert.Equal(new IConvertible[] { (short)1, (short)2, (short)3 }, tables[0].OutputArray);
            Assert.Equal("Lookup table parameter cannot be found or is not a supported type.", tables[1].ErrorMessage);

            // Index and output values are given as ints and written to Map. The same value goes to
            // Nope too, which fails alone.
            var written = new LookupTableValue(DateTime.Now, "", new[] { new IConvertible[] { 10, 20, 30 } }, new IConvertible[] { 4, 5, 6 });
            Assert.Equal(new[] { "", "Parameter cannot be found or is not a supported type." },
                _session.WriteLookupTables(new[] { "Map", "Nope" }, new[] { written, written }));
            // A table's text lists the index values first, then the outputs.
            Assert.Equal("10, 20, 30, 4, 5, 6", _session.ReadLookupTables(new[] { "Map" })[0].ToString());

            // Numbers are written in the session's culture, whatever the thread's.
            _session.Culture = new CultureInfo("de-DE");
            var trim = new LookupTableValue(DateTime.Now, "", new[] { new IConvertible[] { 0.5f, 1.5f } }, new IConvertible[] { 2.5f, 3.5f });
            // With a comma-decimal culture set, the float values must still be written and read
            // back unchanged.
            Assert.Equal(new[] { "" }, _session.WriteLookupTables(new[] { "Trim" }, new[] { trim }));
            Assert.Equal("0.5, 1.5, 2.5, 3.5", _session.ReadLookupTables(new[] { "Trim" })[0].ToString());
        }

        [Fact]
        public void EventLogIsRead()
        {
            Event[] events = _session.ReadEvents("Alarms").Data;
            Assert.Single(events);
            // The Code attribute comes back typed as ushort, so the test compares against
            // (ushort)17 rather than an int.
            Assert.Equal((ushort)17, events[0].GetAttributeValue("Code"));
            Assert.Equal("Overspeed", events[0].GetAttributeValue("Text"));
            // An attribute the event does not have throws, and the message names the missing
            // attribute.
            Assert.Equal("Specified attribute name not found: Time",
                Assert.Throws<ArgumentException>(() => events[0].GetAttributeValue("Time")).Message);

            // Unlike arrays and tables, a name that is not an event throws instead of returning an
            // error message.
            Assert.Equal("Event parameter cannot be found.", Assert.Throws<ArgumentException>(() => _session.ReadEvents("Gain")).Message);

            using (SerialNetwork serial = Tasks.CreateSerialNetwork("COM1", SerialBaudRate.AutoDetection))
            using (Session session = serial.CreateServlinkSession(TestBench.Data("Pump.sid"), "service", 1))
            {
                EventValue log = session.ReadEvents("Alarms");
                // An empty log is not an error: Data is empty and ErrorMessage is "".
                Assert.Empty(log.Data);
                Assert.Equal("", log.ErrorMessage);
            }
        }
    }
}
