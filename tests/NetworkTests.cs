/*
 * Checks how Tasks opens serial, CAN and IP networks and the sessions made over them: Servlink,
 * XCP, CANopen and the obsolete Tasks.CreateSession. It also checks the exact messages with which
 * invalid baud rates, failed logins, unknown devices and bad files are reported. Every network and
 * session is closed or disposed within its test.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace Obtanix.Automation.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// This field initializer runs before the constructor body, so TestBench.Data is called
        /// before TestBench.Use.
        /// </summary>
        private readonly string _sid = TestBench.Data("Pump.sid");

        public NetworkTests()
        {
            // xUnit builds a new instance for each test, so the bench is set up again before every
            // test.
            TestBench.Use();
        }

        [Fact]
        public void NetworksOpenForDefinedBaudRatesOnly()
        {
            // Bad numbers cast to either baud-rate enum are refused with ArgumentException.
            Assert.Equal("Baud rate is invalid.",
                Assert.Throws<ArgumentException>(() => Tasks.CreateSerialNetwork("COM1", (SerialBaudRate)5)).Message);
            Assert.Equal("Baud rate is invalid.",
                Assert.Throws<ArgumentException>(() => Tasks.CreateCanNetwork("kvaser0", (CanBaudRate)9)).Message);

            // The form count is taken relative to what is already open. Opening the network and a
            // session adds one form, which outlives the closed session and goes only when the
            // network is disposed.
            int openForms = Application.OpenForms.Count;
            SerialNetwork network = Tasks.CreateSerialNetwork("COM1", SerialBaudRate.Baud_115200);
            network.CreateServlinkSession(_sid, "service", 1).Close();
            Assert.Equal(openForms + 1, Application.OpenForms.Count);
            network.Dispose();
            Assert.Equal(openForms, Application.OpenForms.Count);
        }

        [Fact]
        public void SessionsConnectOverEveryNetworkAndProtocol()
        {
            using (IpNetwork ip = Tasks.CreateIpNetwork())
            {
                // pump-b is reached with an account name and password; the other Servlink sessions
                // log in with a name and a numeric level.
                ip.CreateServlinkTcpSession("pump-b", _sid, "admin", "secret").Close();
                // The upper-case host name is expected to connect the same as localhost.
                ip.CreateServlinkTcpSession("LOCALHOST", _sid, "service", 2).Close();
                ip.CreateXcpTcpSession("localhost", 666, _sid).Close();
                // A .wstool tool file can stand in for a SID file, here with a login.
                ip.CreateXcpTcpSession("localhost", 666, TestBench.Data("Pump.wstool"), "service", 4).Close();
            }
            using (CanNetwork can = Tasks.CreateCanNetwork("kvaser0", CanBaudRate.Baud_500KBit))
            {
                // CANopen node "5" answers with the application identifier 5501-1001.
                Assert.Equal("5501-1001", can.CreateCanOpenSession("5", 0.5f, _sid).ApplicationIdentifier);
                can.CreateXcpSession(100, false, 101, false, _sid).Close();
                can.CreateXcpSession(100, false, 101, false, _sid, "none", 1).Close();
            }
#pragma warning disable 618
            using (Session session = Tasks.CreateSession("COM1", "2", _sid, "service", 3))
#pragma warning restore 618
            {
                Assert.Equal("5501-1001", session.ApplicationIdentifier);
            }
        }

        [Fact]
        public void ServlinkSessionsDialTheServlinkPortAfterAnXcpSession()
        {
            using (IpNetwork ip = Tasks.CreateIpNetwork())
            {
                // XCP sessions on port 5555 are interleaved with Servlink sessions. A Servlink
                // session must still connect after an XCP session has dialled a different port.
                ip.CreateXcpTcpSession("localhost", 5555, _sid).Close();
                ip.CreateServlinkTcpSession("localhost", _sid, "service", 2).Close();
                ip.CreateXcpTcpSession("localhost", 5555, _sid).Close();
                ip.CreateServlinkTcpSession("pump-b", _sid, "admin", "secret").Close();
            }
        }

        [Fact]
        public void ConnectingFailsWithTheReason()
        {
            using (IpNetwork ip = Tasks.CreateIpNetwork())
            {
                // xUnit's Assert.Throws matches the exact type, so these failures must be thrown
                // as plain Exception.
                Assert.StartsWith("Security login failed : ",
                    Assert.Throws<Exception>(() => ip.CreateServlinkTcpSession("localhost", _sid, "wrong", 2)).Message);
                // This expects the account check's "Account login failed" message, after the
                // "Failed to connect: " prefix.
                Assert.StartsWith("Failed to connect: Account login failed",
                    Assert.Throws<Exception>(() => ip.CreateServlinkTcpSession("pump-b", _sid, "admin", "wrong")).Message);
                Assert.StartsWith("Failed to connect: ",
                    Assert.Throws<Exception>(() => ip.CreateXcpTcpSession("localhost", 999, _sid)).Message);
                // Other.sid does not describe the device's application 5501-1001, so the session
                // fails to find a SID.
                Assert.Equal("Failed to find SID: 5501-1001",
                    Assert.Throws<Exception>(() => ip.CreateXcpTcpSession("localhost", 666, TestBench.Data("Other.sid"))).Message);
                // A tool file that does not exist is refused with ArgumentException rather than
                // Exception.
                Assert.Equal("Invalid file path",
                    Assert.Throws<ArgumentException>(() => ip.CreateXcpTcpSession("localhost", 666, "missing.wstool")).Message);
            }
            using (CanNetwork can = Tasks.CreateCanNetwork("kvaser0", CanBaudRate.Baud_500KBit))
            {
                // No device answers as CANopen node 9.
                Assert.Equal("Failed to find device: 9",
                    Assert.Throws<ArgumentException>(() => can.CreateCanOpenSession("9", 0.5f, _sid)).Message);
                // XCP on CAN identifiers 200 and 201 finds no device to connect to.
                Assert.StartsWith("Failed to connect: ",
                    Assert.Throws<Exception>(() => can.CreateXcpSession(200, false, 201, false, _sid)).Message);
            }
            using (SerialNetwork serial = Tasks.CreateSerialNetwork("COM9", SerialBaudRate.AutoDetection))
            {
                // The COM9 network is still created; the failure only comes when a session is
                // opened on it.
                Assert.StartsWith("The specified network is not available",
                    Assert.Throws<ArgumentException>(() => serial.CreateServlinkSession(_sid, "service", 1)).Message);
            }
        }
    }
}
