namespace Obtanix.Automation
{
    /// <summary>
    /// Represents the possible baud rates for CAN.
    /// </summary>
    public enum CanBaudRate
    {
        /// <summary>
        /// Represents auto-detecting the CAN baud rate. Of course with auto detection
        /// of the baud rate, this method will almost not be able to detect the correct
        /// CAN Bus baud rate.
        /// </summary>
        AutoDetection = 0,
        /// <summary>
        /// 125 Kbit/s baud rate.
        /// </summary>
		Baud_125KBit = 1,
        /// <summary>
        /// 250 Kbit/s baud rate.
        /// </summary>
		Baud_250KBit = 2,
        /// <summary>
        /// 500 Kbit/s baud rate.
        /// </summary>
		Baud_500KBit = 3,
        /// <summary>
        /// 1000 Kbit/s baud rate.
        /// </summary>
		Baud_1000KBit = 4
	}

    /// <summary>
    /// Kinds of parameter values.
    /// </summary>
    internal enum ParameterType
    {
        /// <summary>
        /// Scalar parameter.
        /// </summary>
        Value,
        /// <summary>
        /// Array parameter.
        /// </summary>
        Array,
        /// <summary>
        /// Lookup table with index arrays and an output array.
        /// </summary>
        LookUpTable
    }
}
