/*
 * Runs reads and writes against a live Servlink TCP session that ConnectedTest opens. The values
 * covered are plain, derived, bit-field, enumerated and read-only. ReadValues returns one Value
 * per name, holding either Data or an ErrorMessage, and WriteValues returns one string per name
 * that is empty on success, so a bad name never stops the others. Derived values such as
 * GainPercent, a hundred times Gain, are read and written through their base, and the tests pin
 * which name each failure is reported under.
 */
using System;
using System.Globalization;
using Xunit;

namespace Obtanix.Automation.Tests
{
    /// <summary>
    /// Each test gets a new instance, so its own bench copy and session, and the base Dispose
    /// closes both.
    /// </summary>
    public class SessionTests : ConnectedTest
    {
        [Fact]
        public void ReadValuesGivesPlainDerivedBitFieldEnumeratedAndReadOnlyValues()
        {
            // "Nope" gets an error entry in its own slot rather than an exception, so the indexes
            // still line up with the names.
            Value[] values = _session.ReadValues(new[] { "Gain", "GainPercent", "Running", "Mode", "Serial", "Nope" });

            Assert.Equal(2.5f, values[0].Data);
            Assert.Equal(250f, values[1].Data);
            Assert.Equal(true, values[2].Data);
            Assert.Equal("Manual", values[3].Data);
            Assert.Equal("SN-1", values[4].Data);
            Assert.Equal("Parameter cannot be found or is not a supported type.", values[5].ErrorMessage);

            // A derived value asked for before its base.
            Assert.Equal(new object[] { 250f, 2.5f }, Array.ConvertAll(_session.ReadValues(new[] { "GainPercent", "Gain" }), v => (object)v.Data));
            // Asked for together, the bit-field value and Status each keep their own type: Running
            // is a bool and Status is a byte.
            Assert.Equal(new object[] { true, (byte)5 }, Array.ConvertAll(_session.ReadValues(new[] { "Running", "Status" }), v => (object)v.Data));
        }

        [Fact]
        public void WrittenValuesAreReadBackInTheSessionCulture()
        {
            _session.Culture = new CultureInfo("de-DE");
            // Under de-DE, "3,5" parses as 3.5; the typed values 42 and 3.5f below need no
            // parsing.
            Assert.Equal(new[] { "", "" }, _session.WriteValues(new[] { "Gain", "Mode" }, new[] { "3,5", "Auto" }));
            Assert.Equal(new[] { "" }, _session.WriteValues(new[] { "Steps" }, new object[] { 42 }));
            Assert.Equal(new[] { "" }, _session.WriteValues(new[] { "Gain" }, new object[] { 3.5f }));

            Value[] values = _session.ReadValues(new[] { "Gain", "GainPercent", "Mode", "Steps" });
            // Steps comes back as a short even though an int was written.
            Assert.Equal(new object[] { 3.5f, 350f, "Auto", (short)42 }, Array.ConvertAll(values, v => (object)v.Data));
        }

        [Fact]
        public void DerivedValuesAreWrittenThroughTheirBase()
        {
            // The derived value is converted before it is written, so 420 percent becomes Gain
            // 4.2.
            Assert.Equal(new[] { "" }, _session.WriteValues(new[] { "GainPercent" }, new[] { "420" }));
            Assert.Equal(4.2f, _session.ReadValues(new[] { "Gain" })[0].Data);

            // A derived value its own type refuses leaves its base as it was.
            Assert.Equal("Value 3.5 is not valid for StepsTenths.",
                _session.WriteValues(new[] { "StepsTenths" }, new[] { "3.5" })[0]);
            // Steps keeps its earlier 3 because the refused derived value never reaches it.
            Assert.Equal((short)3, _session.ReadValues(new[] { "Steps" })[0].Data);
            // The base the caller asked for is written even when its derived value is refused.
            Assert.Equal(new[] { "", "Value 3.5 is not valid for StepsTenths." },
                _session.WriteValues(new[] { "Steps", "StepsTenths" }, new[] { "7", "3.5" }));
            Assert.Equal((short)7, _session.ReadValues(new[] { "Steps" })[0].Data);

            // A base its derived value puts out of range fails under the derived name, and a base the
            // caller asked for fails under its own.
            Assert.Equal(new[] { "Failure writing Gain" }, _session.WriteValues(new[] { "GainPercent" }, new[] { "5000" }));
            Assert.Equal(4.2f, _session.ReadValues(new[] { "Gain" })[0].Data);
            // Within one call the refused Gain 50 does not stop GainPercent 300, which sets Gain
            // to 3.
            Assert.Equal(new[] { "Failure writing Gain", "" }, _session.WriteValues(new[] { "Gain", "GainPercent" }, new[] { "50", "300" }));
            Assert.Equal(3f, _session.ReadValues(new[] { "Gain" })[0].Data);
            // A derived value and its base written in one call both report success.
            Assert.Equal(new[] { "", "" }, _session.WriteValues(new[] { "GainPercent", "Gain" }, new[] { "350", "4" }));
        }

        [Fact]
        public void WritesAreRefusedNameByName()
        {
            string[] errors = _session.WriteValues(new[] { "Status", "Running", "Gain", "Nope", "Steps" },
                new[] { "1", "True", "50", "1", "7" });

            // Status is read-only, Running is a composite the session will not write, and Gain 50
            // is out of range. Steps still gets 7 after the failures before it.
            Assert.Equal(new[] { "Parameter is read-only.", "Writing composite datatypes not supported.", "Failure writing Gain",
                "Parameter cannot be found or is not a supported type.", "" }, errors);
            Assert.Equal(new object[] { 2.5f, (short)7 }, Array.ConvertAll(_session.ReadValues(new[] { "Gain", "Steps" }), v => (object)v.Data));
        }

        [Fact]
        public void ClosedSessionRefusesEveryCall()
        {
            Assert.Equal("5501-1001", _session.ApplicationIdentifier);
            // Once Close has run, both method calls and property reads throw
            // ObjectDisposedException.
            _session.Close();

            Assert.Throws<ObjectDisposedException>(() => _session.ReadValues(new[] { "Gain" }));
            Assert.Throws<ObjectDisposedException>(() => _session.ApplicationIdentifier);
        }
    }
}
