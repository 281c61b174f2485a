using System;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;
using Obtanix.Servlink.Serial;

namespace Obtanix.Automation
{
    /// <summary>
    /// A serial or USB connection using Servlink, with the port name and baud rate fixed at
    /// construction.
    /// </summary>
    public class SerialNetwork : Network
    {
        private string _port;
        private BaudRateMode _baudRate;

        internal SerialNetwork(string portName, SerialBaudRate baudRate, IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            _port = portName;

            // Throws for values cast from numbers that are not defined in SerialBaudRate.
            if (!Enum.IsDefined(typeof(SerialBaudRate), baudRate))
            {
                throw new ArgumentException("Baud rate is invalid.");
            }
            
            // Converts by name, so every SerialBaudRate member needs a BaudRateMode member of the
            // same name, or Parse throws.
            _baudRate = (BaudRateMode)Enum.Parse(typeof(BaudRateMode), baudRate.ToString());
        }
        
        /// <summary>
        /// Creates a session using the Servlink protocol ONLY over a Serial Port/USB.
        /// </summary>
        /// <param name="sidLocation">Path to the file containing device configuration information.</param>
        /// <param name="password">If the securityLevel is set to 2 for the service or supervisor, then set the password.</param>
        /// <param name="securityLevel">The user level which determines the set of permissions (1, 2, 3, or 4).</param>
        /// <returns>A Session object that represents the open connection to the device.</returns>
        public Session CreateServlinkSession(string sidLocation, string password, int securityLevel)
        {
            // The port name is used as the network name, so the session opens on that port.
            return CreateSession(string.Empty, sidLocation, _port,
                new SecurityCredentials(securityLevel, password));
        }

        /// <summary>
        /// Programs a device using the Servlink protocol ONLY over Serial Port/USB.
        /// </summary>
        /// <param name="filePath">A file path to the application (.app or .txt) file that will be loaded onto the device.</param>
        /// <param name="securityPasswordProvider">Either an implementation of ISecurityPasswordProvider or null in case of no password required.</param>
        /// <param name="progressListener">A method that listens for progress and any exceptions while the device is being programmed with the file on the selected port.</param>
        public void ProgramDeviceServlink(string filePath, ISecurityPasswordProvider securityPasswordProvider, 
            Action<Progress> progressListener)
        {
            // No device description is needed for programming; the session is closed once loading
            // ends.
            using (var session = CreateSession(string.Empty, (ISidDocumentProvider)null, _port, null))
            {
                session.LoadApplication(filePath, securityPasswordProvider, progressListener);
            }
        }

        protected override void ConfigureNetwork(INetwork network)
        {            
            ((ServlinkSerialNetwork.NetworkProperties)network.Properties).BaudRateMode = _baudRate;
        }

        /// <summary>
        /// Returns the first BaudRateMode whose name contains the text, in declaration order; an
        /// empty input or no match gives 0.
        /// </summary>
        private BaudRateMode GetBaudRateMode(string baudRate)
        {
            BaudRateMode baudRateMode = 0;
            if (String.IsNullOrEmpty(baudRate))
            {
                return baudRateMode;
            }
            
            foreach (string baudRateName in Enum.GetNames(typeof(BaudRateMode)))
            {
                if (baudRateName.Contains(baudRate))
                {
                    baudRateMode = (BaudRateMode) Enum.Parse(typeof (BaudRateMode), baudRateName);
                    break;
                }
            }

            return baudRateMode;
        }
    }
}
