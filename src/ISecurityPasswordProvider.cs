namespace Obtanix.Automation
{
    /// <summary>
    /// This interface is used to provide security measures using 
    /// password authentication.
    /// </summary>
    public interface ISecurityPasswordProvider
    {
        /// <summary>
        /// Returns the login credentials computed from the seed the device supplies.
        /// </summary>
        string GetLogInCredentials(byte[] seed);
    }
}
