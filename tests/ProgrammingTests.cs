/*
 * Loads Pump2.app into bench controls four ways: Servlink over serial, XCP over TCP, XCP over CAN,
 * and the deprecated one-call serial task. Each load is followed by a session opened with
 * Pump2.sid to read the new application identifier. The constructor gives every test its own copy
 * of the bench file, so each test starts from the state in Data/Bench.xml. KeyProvider answers the
 * Servlink login with a fixed key and keeps the seed it was handed, while XCP takes a password and
 * a security DLL path instead. The refusal tests check that the old 5501-1001 application stays in
 * place.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Obtanix.Automation.Tests
{
    /// <summary>Programming Data/Pump2.app (application 5501-2001, product 5501, 41 image bytes).</summary>
    public class ProgrammingTests
    {
        /// <summary>
        /// This is the application identifier a control reports once Pump2.app is loaded.
        /// </summary>
        private const string NewId = "5501-2001";
        private readonly string _app = TestBench.Data("Pump2.app");
        private readonly string _newSid = TestBench.Data("Pump2.sid");
        /// <summary>
        /// The security DLL path given to the XCP loads is this test assembly's own file.
        /// </summary>
        private readonly string _securityDll = typeof(ProgrammingTests).Assembly.Location;

        public ProgrammingTests()
        {
            // xUnit builds a new instance for each test, so each test points the networks at its
            // own fresh bench copy through the OBTANIX_BENCH variable.
            TestBench.Use();
        }

        /// <summary>
        /// Seed is filled only when the library calls GetLogInCredentials, so a non-empty Seed
        /// shows that a login took place.
        /// </summary>
        private class KeyProvider : ISecurityPasswordProvider
        {
            private readonly string _key;
            internal byte[] Seed;

            internal KeyProvider(string key)
            {
                _key = key;
            }

            public string GetLogInCredentials(byte[] seed)
            {
                Seed = seed;
                return _key;
            }
        }

        /// <summary>
        /// ThrowsAny accepts any type derived from Exception, so these checks pin only the message.
        /// </summary>
        private static string Failure(Action load)
        {
            return Assert.ThrowsAny<Exception>(load).Message;
        }

        [Fact]
        public void ProgramDeviceServlinkLogsInWithTheProviderAcceptsAnotherProductAndReportsProgressInOrder()
        {
            // COM2 has the programming key K2 and product 5502.
            var provider = new KeyProvider("K2");
            var progress = new List<string>();
            using (SerialNetwork network = Tasks.CreateSerialNetwork("COM2", SerialBaudRate.AutoDetection))
            {
                // Each report is flattened to "message count/total" so the list captures both the
                // text and the counts.
                network.ProgramDeviceServlink(_app, provider, p => progress.Add(p.Message + " " + p.Count + "/" + p.TotalCount));
            }

            Assert.NotEmpty(provider.Seed);
            // TotalCount is 0 until product information is read and 41 afterwards. The load
            // counter steps 0, 16, 32 and ends at 41, a last step of only 9 bytes.
            Assert.Equal(new[] { "Initializing... 0/0", "Getting product information. 0/41", "Logging in to the device. 0/41",
                "Loading application... 0/41", "Loading application... 16/41", "Loading application... 32/41",
                "Loading application... 41/41", "Application loaded successfully. 41/41" }, progress);
            // A fresh network and a session built from Pump2.sid show that the load took effect on
            // a control whose product differs from the application's.
            using (SerialNetwork network = Tasks.CreateSerialNetwork("COM2", SerialBaudRate.AutoDetection))
            using (Session session = network.CreateServlinkSession(_newSid, null, 1))
            {
                Assert.Equal(NewId, session.ApplicationIdentifier);
            }
        }

        [Fact]
        public void ProgramDeviceServlinkRefusesBadFilesAndFailedLoginsAndLeavesTheControlAsItWas()
        {
            using (SerialNetwork network = Tasks.CreateSerialNetwork("COM2", SerialBaudRate.AutoDetection))
            {
                // The refusals come in this order: a missing file, a file that is not an
                // application (a SID), no provider where the control needs a login, and a provider
                // whose key the control rejects.
                Assert.Equal("Invalid file path", Failure(() => network.ProgramDeviceServlink(TestBench.Data("None.app"), null, null)));
                Assert.Equal("Invalid application file", Failure(() => network.ProgramDeviceServlink(TestBench.Data("Pump.sid"), null, null)));
                Assert.Equal("Programming login required and no security password provider assigned",
                    Failure(() => network.ProgramDeviceServlink(_app, null, null)));
                Assert.Equal("Programming login failed: Invalid key", Failure(() => network.ProgramDeviceServlink(_app, new KeyProvider("K1"), null)));

                // After all four refusals the control still reports its old application
                // identifier.
                using (Session session = network.CreateServlinkSession(TestBench.Data("Pump.sid"), null, 1))
                {
                    Assert.Equal("5501-1001", session.ApplicationIdentifier);
                }
            }
        }

        [Fact]
        public void ProgramDeviceXcpOverTcpPassesThePasswordTheControlRequires()
        {
            var progress = new List<string>();
            using (IpNetwork network = Tasks.CreateIpNetwork())
            {
                // Over TCP the control accepts K1, the key that the serial login test rejects.
                // Only the final progress message is checked.
                network.ProgramDeviceXcp(_app, "localhost", 666, p => progress.Add(p.Message), _securityDll, "K1");
            }

            Assert.Equal("Application loaded successfully.", progress[progress.Count - 1]);
            using (IpNetwork network = Tasks.CreateIpNetwork())
            using (Session session = network.CreateXcpTcpSession("localhost", 666, _newSid))
            {
                Assert.Equal(NewId, session.ApplicationIdentifier);
            }
        }

        [Fact]
        public void ProgramDeviceXcpOverTcpRefusesAWrongPasswordAndAMissingSecurityDllPath()
        {
            using (IpNetwork network = Tasks.CreateIpNetwork())
            {
                Assert.Equal("Programming login failed: Invalid password",
                    Failure(() => network.ProgramDeviceXcp(_app, "localhost", 666, null, _securityDll, "K2")));
#pragma warning disable 618
                Assert.Equal("Unable to continue programming because the path to the security dll was not assigned",
                    Failure(() => network.ProgramDeviceXcp(_app, "localhost", 666, null)));
#pragma warning restore 618

                // Neither refusal changes the application that the TCP control runs.
                using (Session session = network.CreateXcpTcpSession("localhost", 666, TestBench.Data("Pump.sid")))
                {
                    Assert.Equal("5501-1001", session.ApplicationIdentifier);
                }
            }
        }

        [Fact]
        public void ProgramDeviceXcpOverCanLoadsTheApplication()
        {
            using (CanNetwork network = Tasks.CreateCanNetwork("kvaser0", CanBaudRate.Baud_500KBit))
            {
                // The CAN load runs with no progress callback, and the same identifiers and flags
                // are used again to open the session afterwards.
                network.ProgramDeviceXcp(_app, 100, false, 101, false, null, null);
            }

            using (CanNetwork network = Tasks.CreateCanNetwork("kvaser0", CanBaudRate.Baud_500KBit))
            using (Session session = network.CreateXcpSession(100, false, 101, false, _newSid))
            {
                Assert.Equal(NewId, session.ApplicationIdentifier);
            }
        }

        [Fact]
        public void TasksLoadApplicationProgramsASerialControlInOneCall()
        {
#pragma warning disable 618
            // The deprecated task takes the file, the port and the device number in one call; the
            // session below reaches the same device on COM1 as number 2.
            Tasks.LoadApplication(_app, "COM1", "2", null);
#pragma warning restore 618

            using (SerialNetwork network = Tasks.CreateSerialNetwork("COM1", SerialBaudRate.AutoDetection))
            using (Session session = network.CreateServlinkSession(_newSid, "service", 2))
            {
                Assert.Equal(NewId, session.ApplicationIdentifier);
            }
        }
    }
}
