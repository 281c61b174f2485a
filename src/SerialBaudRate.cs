namespace Obtanix.Automation
{
    /// <summary>
    /// Represents the possible baud rates for serial RS232.
    /// </summary>
    public enum SerialBaudRate
    {
        /// <summary>
        /// Represents RS232 auto-detection. Given the basic nature of the RS232 physical layer, auto-detecting 
        /// the baud rate does almost work. However, due to the lack of physcial layer performing the auto-detection
        /// is tried at the application layer. Thus you should only use this method of detection with caution.
        /// </summary>
        AutoDetection = 0,
        /// <summary>
        /// 115200 bits per second.
        /// </summary>
		Baud_115200 = 115200,
        /// <summary>
        /// 57600 bits per second.
        /// </summary>
		Baud_57600 = 57600,
        /// <summary>
        /// 38400 bits per second.
        /// </summary>
		Baud_38400 = 38400,
        /// <summary>
        /// 19200 bits per second.
        /// </summary>
		Baud_19200 = 19200,
        /// <summary>
        /// 9600 bits per second.
        /// </summary>
		Baud_9600 = 9600
	}
}
