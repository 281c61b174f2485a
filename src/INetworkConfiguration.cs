namespace Obtanix.Automation
{
    /// <summary>
    /// Lets callers apply their own configuration to a data-access network.
    /// </summary>
    public interface INetworkConfiguration
    {
        /// <summary>
        /// Configures networks.
        /// </summary>
        /// <param name="network"></param>
        void ConfigureNetwork(Obtanix.DataAccess.INetwork network);
    }
}
