// Stand-in for the outside programmer (namespace Obtanix.ToolKit.Wizard) and the Servlink and XCP
// programming logins: loads an application file (see the README) into a bench control.
using System;
using System.ComponentModel;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;

namespace Obtanix.ToolKit.Wizard
{
    public class FirmwareUpdateProcedure : IDisposable
    {
        public FirmwareUpdateProcedure(Action finished, Action<string> failed, Action cancelled, Func<bool> isResettingAfterSettingLoad,
            ISynchronizeInvoke synchronizeObject)
        { throw new NotImplementedException(); }
        public event Action FirmwareFileInvalid;
        public event Action RequestForSettingsPreserve;
        public event Action RequestForNetworkAndSession;
        public event Action ProductIdMismatch;
        public event Action<IProgrammingSecurityLoginOperationFactory> RequestForProgrammingLogin;
        public event Action<ISession> RequestForSidDocument;
        public event Action<int> GettingProductInformation;
        public event Action FirmwareLoadingStarted;
        public event Action<string> FirmwareLoadingStateChange;
        public event Action<int> FirmwareWrite;
        public void Start(string filePath) { throw new NotImplementedException(); }
        public void ContinueLoadWithoutSettingsPreserve() { throw new NotImplementedException(); }
        public void ContinueLoadWithNetworkAndSession(INetwork network, ISession session) { throw new NotImplementedException(); }
        public void ContinueLoadAfterProductIdAcknowledge() { throw new NotImplementedException(); }
        public void ContinueLoadAfterSecurityLogin() { throw new NotImplementedException(); }
        public void ContinueLoadWithSidDocument(ISidDocument sidDocument) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}

namespace Obtanix.Servlink
{
    public class ProgrammingSecurityLoginOperationFactory : IProgrammingSecurityLoginOperationFactory
    {
        public byte[] Seed { get { throw new NotImplementedException(); } }
        public string Key { set { throw new NotImplementedException(); } }
        public ISecurityLoginOperation SecurityLoginOperation { get { throw new NotImplementedException(); } }
    }
}

namespace Obtanix.Xcp
{
    public class ProgrammingSecurityLoginOperationFactory : IProgrammingSecurityLoginOperationFactory
    {
        public string SecurityDllPath { set { throw new NotImplementedException(); } }
        public bool RequiresPassword { get { throw new NotImplementedException(); } }
        public string Password { set { throw new NotImplementedException(); } }
        public ISecurityLoginOperation SecurityLoginOperation { get { throw new NotImplementedException(); } }
    }
}
