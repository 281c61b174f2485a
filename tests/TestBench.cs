using System;
using System.IO;

namespace Obtanix.Automation.Tests
{
    /// <summary>Test data under Data/, and a fresh copy of the bench file for each test.</summary>
    internal static class TestBench
    {
        internal static string Data(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", fileName);
        }

        internal static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>Points the stand-in networks at a new copy of Data/Bench.xml and returns its path.</summary>
        internal static string Use()
        {
            string bench = TempFile(".xml");
            File.Copy(Data("Bench.xml"), bench);
            Environment.SetEnvironmentVariable("OBTANIX_BENCH", bench);
            return bench;
        }
    }
}

namespace Obtanix.Automation.Tests
{
    /// <summary>A test against a Servlink TCP/IP session with the first bench device.</summary>
    public abstract class ConnectedTest : IDisposable
    {
        protected readonly IpNetwork _network;
        protected readonly Session _session;

        protected ConnectedTest()
        {
            TestBench.Use();
            _network = Tasks.CreateIpNetwork();
            _session = _network.CreateServlinkTcpSession("localhost", TestBench.Data("Pump.sid"), "service", 2);
        }

        public void Dispose()
        {
            _session.Close();
            _network.Dispose();
        }
    }
}
