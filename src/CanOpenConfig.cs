using System;
using Obtanix.Can;
using Obtanix.DataAccess;

namespace Obtanix.Automation
{
    /// <summary>
    /// Sets the CAN network and protocol configurations.
    /// </summary>
    internal class CanOpenConfig : INetworkConfiguration
    {
        #region Private Fields

        private BaudRateMode _baudRate;
        private TimeSpan _timeout;

        #endregion Private Fields

        /// <summary>
        /// Constructor for CAN Open Config, with a baud rate and a timeout in seconds.
        /// </summary>
        /// <param name="baudRate">Select from a list of baud rates between 20klbaud and 1Mbaud.</param>
        /// <param name="timeoutSeconds">The amount of time before a CAN transaction times out.</param>
        public CanOpenConfig(BaudRateMode baudRate, float timeoutSeconds)
        {
            // Rejects values cast from numbers that are not defined in BaudRateMode.
            if (!Enum.IsDefined(typeof(BaudRateMode), baudRate))
            {
                throw new Exception("Baud rate is invalid");
            }

            _baudRate = baudRate;
            // Fractional seconds are kept. Example: 0.5 becomes a 500 ms TimeSpan.
            _timeout = TimeSpan.FromSeconds(timeoutSeconds);
        }

        #region INetworkConfiguration Members

        /// <summary>
        /// Configures an INetwork using timeouts and baud rate passed into the constructor.
        /// </summary>
        public void ConfigureNetwork(INetwork network)
        {
            // The cast throws InvalidCastException unless the network is a CAN network.
            var properties = (Obtanix.Can.CanNetwork.NetworkProperties)network.Properties;

            properties.BaudRate = _baudRate;
            // Replaces the current protocol with CANopen, using the timeout given.
            properties.CurrentProtocol = new CanOpenProtocolProperties(_timeout);
        }

        #endregion
    }
}
