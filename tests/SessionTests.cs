using System;
using Xunit;

namespace Obtanix.Automation.Tests
{
    public class SessionTests
    {
        public SessionTests()
        {
            TestBench.Use();
        }

        [Fact]
        public void ReadValuesGivesPlainDerivedBitFieldEnumeratedAndReadOnlyValues()
        {
            using (IpNetwork network = Tasks.CreateIpNetwork())
            using (Session session = network.CreateServlinkTcpSession("localhost", TestBench.Data("Pump.sid"), "service", 2))
            {
                Value[] values = session.ReadValues(new[] { "Gain", "GainPercent", "Running", "Mode", "Serial", "Nope" });

                Assert.Equal(2.5f, values[0].Data);
                Assert.Equal(250f, values[1].Data);
                Assert.Equal(true, values[2].Data);
                Assert.Equal("Manual", values[3].Data);
                Assert.Equal("SN-1", values[4].Data);
                Assert.Equal("Parameter cannot be found or is not a supported type.", values[5].ErrorMessage);
            }
        }
    }
}
