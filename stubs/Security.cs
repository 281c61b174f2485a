// Stand-in for the outside security contracts (namespace Obtanix.DataAccess.Security): the
// credentials a session logs in with and the programming login of a control. The bench checks them
// against the passwords and keys of its devices.
using System;
using System.Collections.Generic;

namespace Obtanix.DataAccess.Security
{
    public class SecurityCredentials
    {
        public SecurityCredentials(int securityLevel, string password)
        {
            SecurityLevel = securityLevel;
            Password = password;
        }

        internal int SecurityLevel { get; private set; }
        internal string Password { get; private set; }
    }

    public class AccountBasedSecurityCredentials
    {
        public AccountBasedSecurityCredentials(string accountName, string password)
        {
            AccountName = accountName;
            Password = password;
        }

        internal string AccountName { get; private set; }
        internal string Password { get; private set; }
    }

    public class DeviceIdAndSidSpecification
    {
        private readonly string _deviceId;
        private readonly string _specification;

        public DeviceIdAndSidSpecification(string deviceId, string specification)
        {
            _deviceId = deviceId;
            _specification = specification;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DeviceIdAndSidSpecification;
            return other != null && other._deviceId == _deviceId && other._specification == _specification;
        }

        public override int GetHashCode()
        {
            return (_deviceId + "/" + _specification).GetHashCode();
        }
    }

    public interface IDeviceSecurity
    {
        bool IsValidCredentials(object credentials);
        void LogIn(IDictionary<DeviceIdAndSidSpecification, object> credentials, Action succeeded, Action<string> failed);
    }

    public interface ISecurityLoginOperation
    {
        void Login(Action succeeded, Action<string> failed);
    }

    public interface IProgrammingSecurityLoginOperationFactory
    {
        ISecurityLoginOperation SecurityLoginOperation { get; }
    }
}
