/*
 * Loads an application file onto a device through a firmware update procedure without blocking the
 * caller, and answers each of the procedure's requests automatically. A constructor checks that
 * the file exists, stores the network, session and callbacks, and subscribes to session events.
 * StartLoad then creates the procedure, wires its events to the handlers here and starts it. The
 * handlers either continue the procedure or abort it, and they write progress text and counts into
 * the shared _currentProgress. Success and failure both end by posting the finished callback
 * through the dispatcher and disposing; failures set Exception first.
 */
using System;
using System.ComponentModel;
using System.IO;
using Obtanix.ToolKit.Wizard;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Servlink;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Trace=System.Diagnostics.Trace;

namespace Obtanix.Automation
{
	/// <summary>
	/// A class to load the application asynchronously (it does not block the calling thread).
	/// </summary>
	class LoadApplicationAsync : IDisposable
	{
        /// <summary>
        /// Progress and finished callbacks are posted through this dispatcher, and the procedure is
        /// also given it.
        /// </summary>
        private readonly ISynchronizeInvoke _dispatcher;
        private readonly string _filePath;
        private readonly ISecurityPasswordProvider _securityPasswordProvider;
        private readonly string _securityDllPath;
        private readonly string _password;

        private readonly INetwork _network;
        private readonly ISession _session;

        /// <summary>
        /// StartLoad creates this and Dispose clears it to null; SessionSidRequested treats null as
        /// a load that has already ended.
        /// </summary>
        private FirmwareUpdateProcedure _firmwareUpdateProcedure;
        private readonly Action<Progress> _progressUpdated;
        private readonly Action _finished;
        /// <summary>
        /// Each handler changes this one object and then calls SignalProgress, so every update
        /// carries the same instance.
        /// </summary>
        private Progress _currentProgress;

        #region Constructors

        /// <summary>
        /// The parallel constructors are done for two reasons:
        ///     1) To enforce a consistent order or parameters
        ///     2) To call StartLoad() after _securityPasswordProvider is set
        /// </summary>
        /// <param name="network"></param>
        /// <param name="session"></param>
        /// <param name="filePath"></param>
        /// <param name="securityPasswordProvider"></param>
        /// <param name="dispatcher"></param>
        /// <param name="progressUpdated"></param>
        /// <param name="finished"></param>
        internal LoadApplicationAsync(INetwork network, ISession session, string filePath,
            ISecurityPasswordProvider securityPasswordProvider, ISynchronizeInvoke dispatcher,
            Action<Progress> progressUpdated, Action finished)
            : this(network, session, filePath, dispatcher, progressUpdated, finished)
        {
            // The field is set after the chained private constructor returns, so StartLoad must be
            // called here and not there; otherwise a login request could run before the provider
            // is assigned.
            _securityPasswordProvider = securityPasswordProvider;
            StartLoad();
        }

        /// <summary>
        /// The parallel constructors are done for two reasons:
        ///     1) To enforce a consistent order or parameters
        ///     2) To call StartLoad() after _securityPasswordProvider is set
        /// </summary>
        /// <param name="network"></param>
        /// <param name="session"></param>
        /// <param name="filePath"></param>
        /// <param name="securityDllPath"></param>
        /// <param name="dispatcher"></param>
        /// <param name="progressUpdated"></param>
        /// <param name="finished"></param>
        internal LoadApplicationAsync(INetwork network, ISession session, string filePath,
            string securityDllPath, ISynchronizeInvoke dispatcher, Action<Progress> progressUpdated,
            Action finished)
            : this(network, session, filePath, dispatcher, progressUpdated, finished)
        {
            // As above, StartLoad runs only after the DLL path is set, because the XCP login
            // branch aborts when the path is null.
            _securityDllPath = securityDllPath;
            StartLoad();
        }

        /// <summary>
        /// The parallel constructors are done for two reasons:
        ///     1) To enforce a consistent order or parameters
        ///     2) To call StartLoad() after _securityPasswordProvider is set
        /// </summary>
        /// <param name="network"></param>
        /// <param name="session"></param>
        /// <param name="filePath"></param>
        /// <param name="securityDllPath"></param>
        /// <param name="password"></param>
        /// <param name="dispatcher"></param>
        /// <param name="progressUpdated"></param>
        /// <param name="finished"></param>
        internal LoadApplicationAsync(INetwork network, ISession session, string filePath,
            string securityDllPath, string password, ISynchronizeInvoke dispatcher,
            Action<Progress> progressUpdated, Action finished)
            : this(network, session, filePath, dispatcher, progressUpdated, finished)
        {
            _securityDllPath = securityDllPath;
            // Used only when the XCP factory reports RequiresPassword; the other constructors
            // leave it null.
            _password = password;
            StartLoad();
        }

        /// <summary>
        /// The default private constructor
        /// </summary>
        /// <param name="network"></param>
        /// <param name="session"></param>
        /// <param name="filePath"></param>
        /// <param name="dispatcher"></param>
        /// <param name="progressUpdated"></param>
        /// <param name="finished"></param>
        private LoadApplicationAsync(INetwork network, ISession session, string filePath, ISynchronizeInvoke dispatcher,
            Action<Progress> progressUpdated, Action finished)
        {
            // The check runs before anything is assigned or subscribed, so a bad path leaves
            // nothing to undo.
            if (!File.Exists(filePath))
            {
                throw new ArgumentException("Invalid file path");
            }

            _network = network;
            _session = session;
            _filePath = filePath;
            _dispatcher = dispatcher;
            _progressUpdated = progressUpdated;
            _finished = finished;
            _currentProgress = new Progress();

            // These session subscriptions are removed when the session aborts or by Dispose.
            _session.SidRequested += SessionSidRequested;
            // The Aborted handler only removes these subscriptions; it neither ends the load nor
            // notifies the caller.
            _session.Aborted += SessionDisconnected;
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Releases all resources used by this <see cref="T:System.ComponentModel.Component"/>.
        /// </summary>
        public void Dispose()
        {
            // The null check lets Dispose run more than once, because LoadFinished and Abort both
            // call it and the session may already be unsubscribed.
            if (_firmwareUpdateProcedure != null)
            {
                _firmwareUpdateProcedure.Dispose();
                _firmwareUpdateProcedure = null;
            }
            StopListeningTo(_session);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// The exception -- if an exception is present, the load was cancelled.
        /// </summary>
        public Exception Exception { get; set; }

        #endregion

        #region FirmwareUpdateProcedure Subscriptions
        private void ConnectFailed(Exception exception)
        {
            Abort(exception);
        }

        private void StartLoad()
        {
            // This first message is posted before the procedure exists.
            _currentProgress.Message = "Initializing...";
            SignalProgress();

            _firmwareUpdateProcedure = new FirmwareUpdateProcedure(LoadFinished, LoadFailed, LoadCancelled,
                IsResettingAfterSettingLoad, _dispatcher);
            _firmwareUpdateProcedure.FirmwareFileInvalid += InvalidApplicationFile;
            _firmwareUpdateProcedure.RequestForSettingsPreserve += PromptForPreserve;
            _firmwareUpdateProcedure.RequestForNetworkAndSession += GetNetworkAndSession;
            _firmwareUpdateProcedure.ProductIdMismatch += ProductIdMismatch;
            _firmwareUpdateProcedure.RequestForProgrammingLogin += RequestForProgrammingLogin;
            // Routed to the same handler as the session's SidRequested event, so a request from
            // either source is answered with a null SID document.
            _firmwareUpdateProcedure.RequestForSidDocument += SessionSidRequested;
            _firmwareUpdateProcedure.GettingProductInformation += GettingProductInformation;
            _firmwareUpdateProcedure.FirmwareLoadingStarted += FirmwareLoadingStarted;
            _firmwareUpdateProcedure.FirmwareLoadingStateChange += FirmwareLoadingStateChange;
            _firmwareUpdateProcedure.FirmwareWrite += FirmwareWrite;

            // Start is called last so that every handler is attached before the procedure can
            // raise any event.
            _firmwareUpdateProcedure.Start(_filePath);
        }
        
        private void LoadFinished()
        {
            Trace("Finished loading application");

            _currentProgress.Message = "Application loaded successfully.";
            SignalProgress();

            // The success message is queued before the finished callback, so a dispatcher that
            // runs work in order delivers them in that order.
            SignalFinished();
            Dispose();
        }

        private void LoadFailed(string failureDescription)
        {
            Abort(new Exception("Failed to load application: " + failureDescription));
        }

        private void LoadCancelled()
        {
            Abort(new Exception("Failed to load application: Load was cancelled"));
        }

        /// <summary>
        /// Always false, and handed to the procedure as its answer to whether a reset follows a
        /// settings load.
        /// </summary>
        private bool IsResettingAfterSettingLoad()
        {
            return false;
        }

        private void InvalidApplicationFile()
        {
            Abort(new Exception("Invalid application file"));
        }

        private void PromptForPreserve()
        {
            Trace("PromptForPreserve");

            // Always continues without preserving the device's settings, with no prompt.
            _firmwareUpdateProcedure.ContinueLoadWithoutSettingsPreserve();
        }

        private void GetNetworkAndSession()
        {
            Trace("GetNetworkAndSession");
            // Hands over the objects supplied at construction; the procedure asks for them rather
            // than receiving them up front.
            _firmwareUpdateProcedure.ContinueLoadWithNetworkAndSession(_network, _session);
        }

        private void ProductIdMismatch()
        {
            Trace("ProductIdMismatch");

            // The mismatch is acknowledged automatically, so loading continues even when the
            // device reports a different product ID.
            _firmwareUpdateProcedure.ContinueLoadAfterProductIdAcknowledge();
        }

        private void RequestForProgrammingLogin(IProgrammingSecurityLoginOperationFactory securityLoginOperationFactory)
        {
            Trace("RequestForProgrammingLoginCredentials");

            // Servlink factories get a key that the password provider derives from the device
            // seed. XCP factories get the DLL path and, when required, the password. Any other
            // factory type skips both branches and goes straight to login.
            if (securityLoginOperationFactory is Servlink.ProgrammingSecurityLoginOperationFactory)
            {
                Servlink.ProgrammingSecurityLoginOperationFactory servlinkFactory =
                    (Servlink.ProgrammingSecurityLoginOperationFactory) securityLoginOperationFactory;

                if (_securityPasswordProvider == null)
                {
                    // Returns without logging in, so the procedure is left waiting while Abort
                    // ends this load.
                    Abort(new Exception("Programming login required and no security password provider assigned"));
                    return;
                }

                servlinkFactory.Key = _securityPasswordProvider.GetLogInCredentials(servlinkFactory.Seed);
            }
            else if (securityLoginOperationFactory is Obtanix.Xcp.ProgrammingSecurityLoginOperationFactory)
            {
                Obtanix.Xcp.ProgrammingSecurityLoginOperationFactory xcpFactory =
                    (Obtanix.Xcp.ProgrammingSecurityLoginOperationFactory) securityLoginOperationFactory;

                if (_securityDllPath == null)
                {
                    Abort(new Exception("Unable to continue programming because the path to the security dll was not assigned"));
                    return;
                }

                xcpFactory.SecurityDllPath = _securityDllPath;

                if (xcpFactory.RequiresPassword)
                {
                    // This may be null when the constructor without a password was used.
                    xcpFactory.Password = _password;
                }
            }

            _currentProgress.Message = "Logging in to the device.";
            SignalProgress();

            // On success, control passes back to the procedure through
            // ContinueLoadAfterSecurityLogin; on failure, ProgrammingLoginFailed aborts the load.
            securityLoginOperationFactory.SecurityLoginOperation.Login(
                _firmwareUpdateProcedure.ContinueLoadAfterSecurityLogin, ProgrammingLoginFailed);
        }

        private void ProgrammingLoginFailed(string failure)
        {
            Trace("ProgrammingLoginFailed: " + failure);
            Abort(new Exception("Programming login failed: " + failure));
        }

        private void SessionSidRequested(ISession session)
        {
            Trace("SessionSidRequested - " + session.ApplicationId);
            // Dispose sets the procedure to null, so a SID request that arrives after finish or
            // abort is ignored.
            if (_firmwareUpdateProcedure == null)
            {
                // User aborted
                return;
            }
            // The document carries only the session's application id.
            _firmwareUpdateProcedure.ContinueLoadWithSidDocument(new NullSidDocument(session.ApplicationId));
        }

        private void GettingProductInformation(int totalBytes)
        {
            _currentProgress.Message = "Getting product information.";
            // TotalCount is set here and FirmwareWrite sets Count; for example, a total of 2048
            // followed by a write that reports 512 posts Count 512 with TotalCount 2048.
            _currentProgress.TotalCount = totalBytes;
            SignalProgress();
        }

        private void FirmwareLoadingStarted()
        {
            _currentProgress.Message = "Loading application...";
            SignalProgress();
        }

        private void FirmwareLoadingStateChange(string state)
        {
            _currentProgress.Message = state;
            SignalProgress();
        }

        private void FirmwareWrite(int byteCount)
        {
            _currentProgress.Message = "Loading application...";
            // Count is overwritten with each reported value, so the caller sees whatever figure
            // the procedure passes, not a sum kept here.
            _currentProgress.Count = byteCount;
            SignalProgress();
        }

        /// <summary>
        /// It unsubscribes the session that raised the event, and the load itself keeps running.
        /// </summary>
        private void SessionDisconnected(ISession session)
        {
            // Perform disconnect on UI thread:
            _dispatcher.BeginInvoke(new Action(() => StopListeningTo(session)), null);
        }

        #endregion

        private void StopListeningTo(ISession session)
        {
            session.SidRequested -= SessionSidRequested;
            session.Aborted -= SessionDisconnected;
        }

        /// <summary>
        /// This is the shared failure path. It records the exception so the caller can tell failure
        /// from success, posts the exception's message as the last progress text, then signals
        /// finished and disposes, in the same order as LoadFinished.
        /// </summary>
        private void Abort(Exception exception)
        {
            Trace(exception.Message);

            Exception = exception;
            _currentProgress.Message = exception.Message;
            SignalProgress();

            SignalFinished();
            Dispose();
        }

        private void SignalProgress()
        {
            if (_progressUpdated != null)
            {
                // BeginInvoke queues the callback and returns at once, so progress reaches the
                // caller asynchronously.
                _dispatcher.BeginInvoke(_progressUpdated, new object[] { _currentProgress });
            }
        }

        private void SignalFinished()
        {
            if (_finished != null)
            {
                // A null argument list matches the finished callback, which takes no parameters.
                _dispatcher.BeginInvoke(_finished, null);
            }
        }

        private void Trace(string msg)
        {
            // Trace output is categorised by the full type name, which separates these messages
            // from other loaders.
            System.Diagnostics.Trace.WriteLine(msg, GetType().FullName);
        }
    }
}
