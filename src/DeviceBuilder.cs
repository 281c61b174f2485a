/*
 * Drives a ToolKit wizard device builder by answering each of its requests from values fixed at
 * construction. The constructor attaches four request handlers to the inner builder and starts the
 * build at once. Each handler either calls the matching Continue method to move the build on, or
 * reports an error through the failure callback. Device selection also reports the chosen session
 * to the caller. Security login runs on the synchronizing object's thread and resumes the build
 * from its success callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;
using Obtanix.ToolKit.Wizard;

namespace Obtanix.Automation
{
    internal class DeviceBuilder : IDisposable
    {
        /// <summary>
        /// The wizard-level builder this class wraps; Dispose sets it to null, after which members
        /// that forward to it cannot be used.
        /// </summary>
        private ToolKit.Wizard.DeviceBuilder _deviceBuilder;
        private Action<Exception> _failed;
        private Action<ISession> _sessionSelected;

        /// <summary>
        /// Target device identifier; null or empty accepts any offered session and, when selecting,
        /// takes the network's first session.
        /// </summary>
        private readonly string _deviceId;
        private readonly ISidDocumentProvider _sidDocumentProvider;
        /// <summary>
        /// Kept as object: cast to AccountBasedSecurityCredentials for credential requests, and
        /// passed unchanged to the device's credential check and login.
        /// </summary>
        private readonly object _securityCredentials;
        private readonly ISynchronizeInvoke _synchronizingObject;
        private readonly INetwork _network;

        internal DeviceBuilder(INetwork network,
            string deviceId,
            ISidDocumentProvider sidDocumentProvider, 
            object securityCredentials,
            ToolKit.Wizard.DeviceBuilder.DeviceBuilderFinishedDelegate finished,
            Action<Exception> failed,
            Action<ISession> sessionSelected,
            ISynchronizeInvoke synchronizingObject,
            IServiceProvider serviceProvider)
        {
            _deviceId = deviceId;
            _sidDocumentProvider = sidDocumentProvider;
            _securityCredentials = securityCredentials;
            _sessionSelected = sessionSelected;
            _failed = failed;
            _synchronizingObject = synchronizingObject;
            _network = network;

            // The second argument tells the inner builder whether a SID document provider was
            // supplied; DeviceBuilderFailed turns its failure text into an exception.
            _deviceBuilder = new ToolKit.Wizard.DeviceBuilder(
                network,
                _sidDocumentProvider != null,
                finished,
                DeviceBuilderFailed,
                serviceProvider,
                _synchronizingObject);

            _deviceBuilder.CredentialsRequested += CredentialsRequested;
            _deviceBuilder.RequestForSidDocument += RequestForSidDocument;
            _deviceBuilder.RequestToSelectDevice += RequestToSelectDevice; 
            _deviceBuilder.RequestForSecurityLogin += RequestForSecurityLogin; 

            Trace("StartingBuilder");
            // Build starts inside the constructor, so every callback passed in must be ready
            // before construction.
            _deviceBuilder.Build();
        }

        /// <summary>
        /// A second call is harmless, because the inner builder is released only while the field is
        /// non-null.
        /// </summary>
        public void Dispose()
        {
            if (_deviceBuilder != null)
            {
                // Handlers are removed before disposal so the inner builder's events no longer
                // hold delegates to this object.
                _deviceBuilder.CredentialsRequested -= CredentialsRequested;
                _deviceBuilder.RequestForSidDocument -= RequestForSidDocument;
                _deviceBuilder.RequestToSelectDevice -= RequestToSelectDevice;
                _deviceBuilder.RequestForSecurityLogin -= RequestForSecurityLogin; 
                _deviceBuilder.Dispose();
                _deviceBuilder = null;
            }

            _sessionSelected = null;
        }

        /// <summary>
        /// Forwards to the inner builder, so it is valid only before Dispose.
        /// </summary>
        public string PreviouslyUsedDeviceNetworkId
        {
            get { return _deviceBuilder.PreviouslyUsedDeviceNetworkId; }
            set { _deviceBuilder.PreviouslyUsedDeviceNetworkId = value; }
        }

        /// <summary>
        /// Example: a reason of "timeout" reaches the failure callback as "Failed to connect:
        /// timeout".
        /// </summary>
        private void DeviceBuilderFailed(string reason)
        {
            _failed(new Exception(string.Format("Failed to connect: {0}", reason)));
        }

        private void CredentialsRequested(ISession session, Action<AccountBasedSecurityCredentials> credentialsSupplied)
        {
            // Supplies the stored credentials without prompting; the cast throws
            // InvalidCastException for another type, while null passes through.
            credentialsSupplied((AccountBasedSecurityCredentials)_securityCredentials);
        }
        
        private void RequestForSidDocument(ISession session)
        {
            try
            {
                // When a target id is set and the session's identifier differs, the handler
                // returns without continuing; only on a single-device network is the mismatch
                // reported.
                if (!string.IsNullOrEmpty(_deviceId) && !_deviceId.Equals(session.Identifier))
                {
                    Trace("Detected and skipped device - " + session.DeviceNetworkId);

                    if (_network.IsSingleDeviceNetwork)
                    {
                        _failed(new Exception(string.Format("DeviceID's do not match: {0}, {1}",_deviceId, session.Identifier)));                    
                    }
                    return;
                }

                // A null document from the provider is reported as a failure rather than continued
                // with.
                var sidDocument = _sidDocumentProvider.GetSidDocument(session.ApplicationId);
                if (sidDocument != null)
                {
                    Trace("Connected to device - " + session.DeviceNetworkId);
                    _deviceBuilder.ContinueWithSidDocument(sidDocument);
                }
                else
                {
                    _failed(new Exception("Failed to find SID: " + session.ApplicationId));
                }
            }
            catch (FormatException e)
            {
                // Only FormatException becomes a reported failure; other exceptions leave this
                // handler.
                _failed(new Exception("Failed to open interface to device (SID).", e));
            }
        }

        private void RequestToSelectDevice(INetwork network)
        {
            // With no target id the first session is used; otherwise a lookup by id that returns
            // null ends this step with a failure.
            var session = string.IsNullOrEmpty(_deviceId) ? network.Sessions[0] : network.GetSession(_deviceId);

            if (session == null)
            {
                _failed(new ArgumentException("Failed to find device: " + _deviceId));
                return;
            }

            // The caller learns the selected session before the build continues with it.
            _sessionSelected(session);
            
            _deviceBuilder.ContinueWithDevice(new DeviceBinding(session,
                                                                new DesignedDeviceApplication(
                                                                    new DeviceName("toolDeviceName"),
                                                                    session.SidDocument)));
        }

        private void RequestForSecurityLogin(Device device)
        {
            // Credentials the device rejects as invalid skip login, and the build continues
            // without it.
            if (!device.Security.IsValidCredentials(_securityCredentials))
            {
                Trace("Skipping security login due to invalid security argument values.");
                _deviceBuilder.ContinueWithSecurity();
                return;
            }
            
            Trace("Security login required; logging in");

            // Calling LogIn must be done on the GUI thread to work with Operator's security.
            _synchronizingObject.BeginInvoke((Action)(() =>
                                  {
                                      // BeginInvoke queues this work and returns at once; the
                                      // build resumes later from LogInSucceeded, or stops through
                                      // LogInFailed or the catch below.
                                      try
                                      {
                                          var credentialsList = new Dictionary<DeviceIdAndSidSpecification, object>();
                                          // One entry keyed by the device identifier together with
                                          // its session's SID specification.
                                          var deviceIdentifier = new DeviceIdAndSidSpecification(device.Identifier, device.Session.SidDocument.Specification);
                                          credentialsList.Add(deviceIdentifier, _securityCredentials);
                                          device.Security.LogIn(credentialsList, LogInSucceeded,
                                                              LogInFailed);
                                      }
                                      catch (Exception e)
                                      {
                                          // Exceptions thrown while starting the login are
                                          // reported instead of escaping on the synchronizing
                                          // thread.
                                          _failed(new Exception("Security login failed", e));
                                      }
                                  }), null);
        }

        private void LogInFailed(string failure)
        {
            _failed(new Exception("Security login failed : " + failure));
        }

        private void LogInSucceeded()
        {
            Trace("Security login succeeded");
            _deviceBuilder.ContinueWithSecurity();
        }

        private void Trace(string msg)
        {
            // The runtime type's full name becomes the trace category.
            System.Diagnostics.Trace.WriteLine(msg, GetType().FullName);
        }
    }
}
