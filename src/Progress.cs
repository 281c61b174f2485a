namespace Obtanix.Automation
{
    /// <summary>
    /// A progress report. Count and TotalCount are left exactly as the reporter set them.
    /// </summary>
    public struct Progress
    {
        public string Message;
        public int Count;
        public int TotalCount;

        /// <summary>
        /// Gets a string representation of the progress which is equal to the message. This method is convenient
        /// in conjunction with various debug logging utilities.
        /// </summary>
        public override string ToString()
        {
            return Message;
        }
    }
}
