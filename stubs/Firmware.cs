// Stand-in for the outside programmer (namespace Obtanix.ToolKit.Wizard) and the Servlink and XCP
// programming logins: loads an application file (see the README) into a bench control.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;

namespace Obtanix.ToolKit.Wizard
{
    /// <summary>Programs the control of a session: reads the application file, logs in when the
    /// control has a programming key, writes the image block by block, restarts the control with the
    /// file's application id and takes its SID. Each step runs through the synchronizing object.</summary>
    public class FirmwareUpdateProcedure : IDisposable
    {
        private const int BlockSize = 16;

        private readonly Action _finished;
        private readonly Action<string> _failed;
        private readonly ISynchronizeInvoke _synchronizeObject;
        private string _applicationId;
        private string _productId;
        private byte[] _image;
        private BenchSession _session;
        private bool _waitingForSid;
        private bool _disposed;

        /// <summary>A bench load is never cancelled and never follows a settings load, so those two
        /// callbacks are not used.</summary>
        public FirmwareUpdateProcedure(Action finished, Action<string> failed, Action cancelled, Func<bool> isResettingAfterSettingLoad,
            ISynchronizeInvoke synchronizeObject)
        {
            _finished = finished;
            _failed = failed;
            _synchronizeObject = synchronizeObject;
        }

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

        public void Start(string filePath)
        {
            Step(() =>
            {
                if (!ReadApplicationFile(filePath))
                {
                    FirmwareFileInvalid?.Invoke();
                    return;
                }
                RequestForNetworkAndSession?.Invoke();
            });
        }

        /// <summary>First line "APPLICATION &lt;ApplicationId&gt; &lt;ProductId&gt;", the rest is the image.</summary>
        private bool ReadApplicationFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }
            byte[] data = File.ReadAllBytes(filePath);
            int end = Array.IndexOf(data, (byte)'\n');
            end = end < 0 ? data.Length : end;
            string[] header = Encoding.ASCII.GetString(data, 0, end).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (header.Length != 3 || header[0] != "APPLICATION")
            {
                return false;
            }
            _applicationId = header[1];
            _productId = header[2];
            _image = data.Skip(end + 1).ToArray();
            return true;
        }

        public void ContinueLoadWithNetworkAndSession(INetwork network, ISession session)
        {
            _session = (BenchSession)session;
            Step(() =>
            {
                GettingProductInformation?.Invoke(_image.Length);
                string productId = _session.Bench.Attribute("ProductId");
                if (productId.Length > 0 && productId != _productId)
                {
                    ProductIdMismatch?.Invoke();
                }
                else
                {
                    RequestForSettingsPreserve?.Invoke();
                }
            });
        }

        public void ContinueLoadAfterProductIdAcknowledge()
        {
            Step(() => RequestForSettingsPreserve?.Invoke());
        }

        public void ContinueLoadWithoutSettingsPreserve()
        {
            Step(() =>
            {
                string key = _session.Bench.Attribute("ProgrammingKey");
                if (key.Length == 0)
                {
                    StartLoading();
                }
                else if (_session.IsXcp)
                {
                    RequestForProgrammingLogin?.Invoke(new Obtanix.Xcp.ProgrammingSecurityLoginOperationFactory(key, _synchronizeObject));
                }
                else
                {
                    RequestForProgrammingLogin?.Invoke(new Obtanix.Servlink.ProgrammingSecurityLoginOperationFactory(key, _synchronizeObject));
                }
            });
        }

        public void ContinueLoadAfterSecurityLogin()
        {
            Step(StartLoading);
        }

        private void StartLoading()
        {
            FirmwareLoadingStarted?.Invoke();
            Step(() => WriteBlock(0));
        }

        private void WriteBlock(int written)
        {
            written = Math.Min(written + BlockSize, _image.Length);
            FirmwareWrite?.Invoke(written);
            Step(written < _image.Length ? () => WriteBlock(written) : (Action)Restart);
        }

        /// <summary>The control keeps the new application id, restarts and asks for its SID.</summary>
        private void Restart()
        {
            _session.Bench.ApplicationId = _applicationId;
            _session.Bench.Save();
            _session.Restart();
            _waitingForSid = true;
            RequestForSidDocument?.Invoke(_session);
        }

        public void ContinueLoadWithSidDocument(ISidDocument sidDocument)
        {
            Step(() =>
            {
                // Only the first answer to the control's request finishes the load.
                if (!_waitingForSid)
                {
                    return;
                }
                _waitingForSid = false;
                _session.SidDocument = sidDocument;
                _finished();
            });
        }

        /// <summary>Runs one step through the synchronizing object; a failing step ends the load.</summary>
        private void Step(Action step)
        {
            Bench.Step(_synchronizeObject, () => _disposed, failure =>
            {
                _disposed = true;
                _failed(failure);
            }, step);
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }

    /// <summary>A programming login: the check gives null when it passes, else the reason; the
    /// answer comes back through the synchronizing object.</summary>
    internal class ProgrammingLogin : ISecurityLoginOperation
    {
        private readonly Func<string> _check;
        private readonly ISynchronizeInvoke _synchronizeObject;

        internal ProgrammingLogin(Func<string> check, ISynchronizeInvoke synchronizeObject)
        {
            _check = check;
            _synchronizeObject = synchronizeObject;
        }

        public void Login(Action succeeded, Action<string> failed)
        {
            string failure = _check();
            Bench.Post(_synchronizeObject, () =>
            {
                if (failure == null) succeeded();
                else failed(failure);
            });
        }
    }
}

namespace Obtanix.Servlink
{
    /// <summary>The Servlink programming login: the key computed from the seed must be the
    /// control's programming key.</summary>
    public class ProgrammingSecurityLoginOperationFactory : IProgrammingSecurityLoginOperationFactory
    {
        private readonly string _programmingKey;
        private readonly ISynchronizeInvoke _synchronizeObject;
        private readonly byte[] _seed = new byte[8];
        private string _key;

        internal ProgrammingSecurityLoginOperationFactory(string programmingKey, ISynchronizeInvoke synchronizeObject)
        {
            _programmingKey = programmingKey;
            _synchronizeObject = synchronizeObject;
            new Random().NextBytes(_seed);
        }

        public byte[] Seed { get { return _seed; } }
        public string Key { set { _key = value; } }

        public ISecurityLoginOperation SecurityLoginOperation
        {
            get
            {
                return new Obtanix.ToolKit.Wizard.ProgrammingLogin(() => _key == _programmingKey ? null : "Invalid key",
                    _synchronizeObject);
            }
        }
    }
}

namespace Obtanix.Xcp
{
    /// <summary>The XCP programming login: the security DLL must exist and the password must be
    /// the control's programming key.</summary>
    public class ProgrammingSecurityLoginOperationFactory : IProgrammingSecurityLoginOperationFactory
    {
        private readonly string _programmingKey;
        private readonly ISynchronizeInvoke _synchronizeObject;
        private string _securityDllPath;
        private string _password;

        internal ProgrammingSecurityLoginOperationFactory(string programmingKey, ISynchronizeInvoke synchronizeObject)
        {
            _programmingKey = programmingKey;
            _synchronizeObject = synchronizeObject;
        }

        public string SecurityDllPath { set { _securityDllPath = value; } }
        public bool RequiresPassword { get { return true; } }
        public string Password { set { _password = value; } }

        public ISecurityLoginOperation SecurityLoginOperation
        {
            get
            {
                return new Obtanix.ToolKit.Wizard.ProgrammingLogin(() =>
                    !File.Exists(_securityDllPath) ? "Security DLL not found: " + _securityDllPath
                    : _password != _programmingKey ? "Invalid password" : null, _synchronizeObject);
            }
        }
    }
}
