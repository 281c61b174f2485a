/*
 * Supplies a shared service provider that answers only INetworkPropertiesStore requests, by
 * returning itself. As that store it keeps nothing: reads hand back the defaults passed in, and
 * saves are discarded.
 */
using System;
using Obtanix.DataAccess;

namespace Obtanix.Automation
{
    internal class ServiceProvider : IServiceProvider, INetworkPropertiesStore
    {
        private static ServiceProvider _singleton;

        private ServiceProvider() { }

        public static ServiceProvider Singleton
        {
            get
            {
                if (_singleton == null)
                {
                    _singleton = new ServiceProvider();
                }

                return _singleton;
            }
        }
        #region IServiceProvider Members

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(INetworkPropertiesStore))
            {
                return this;
            }

            return null;
        }

        #endregion

        #region INetworkPropertiesStore Members

        public INetworkProperties GetNetworkProperties(string networkName, INetworkProperties defaultProperties)
        {
            // The network name is ignored. Each caller gets back exactly the defaults it supplied.
            return defaultProperties;
        }

        public void SaveNetworkProperties(string networkName, INetworkProperties properties)
        {
            // empty
        }
        #endregion
    }
}
