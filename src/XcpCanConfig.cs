using System;
using Obtanix.Can;
using Obtanix.DataAccess;

namespace Obtanix.Automation
{
    /// <summary>
    /// Sets the CAN network and protocol configurations.
    /// </summary>
    internal class XcpCanConfig : INetworkConfiguration
    {
        #region Private Fields

        private BaudRateMode _baudRate;
        private CanIdentifier _commandId;
        private CanIdentifier _responseId;

        #endregion Private Fields

        /// <summary>
        /// Constructor for XCP CAN Config, with a baud rate, a command id, and a response id.
        /// </summary>
        /// <param name="baudRate">Select from a list of baud rates between 20klbaud and 1Mbaud.</param>
        /// <param name="commandId">Experiment with 64, 69, or another known good command id.</param>
        /// <param name="responseId">The command id plus one for the XCP response id is generally the rule, but not the norm.</param>
        public XcpCanConfig(BaudRateMode baudRate, CanIdentifier commandId, CanIdentifier responseId)
        {
            // Rejects baud rate values that are not defined in BaudRateMode.
            if (!Enum.IsDefined(typeof(BaudRateMode), baudRate))
            {
                throw new Exception("Baud rate is invalid");
            }

            _baudRate = baudRate;
            _commandId = commandId;
            _responseId = responseId;
        }

        #region INetworkConfiguration Members

        /// <summary>
        /// Configures an INetwork using the baud rate and identifiers passed into the constructor.
        /// </summary>
        public void ConfigureNetwork(INetwork network)
        {
            // The cast throws unless the network is a CAN network.
            var properties = (Obtanix.Can.CanNetwork.NetworkProperties)network.Properties;

            properties.BaudRate = _baudRate;

            var xcpProperties = new XcpProtocolProperties();
            // Sets a single device identifier, using the command id's text as its name.
            xcpProperties.LastConnectedDeviceIdentifiers = new[] {
                new XcpProtocolProperties.DeviceIdentifier(_commandId, _responseId, _commandId.ToString()) };

            // XCP replaces whatever protocol the network had before.
            properties.CurrentProtocol = xcpProperties;
        }

        #endregion
    }
}
