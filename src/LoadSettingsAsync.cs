using System;
using System.ComponentModel;
using System.IO;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Trace=System.Diagnostics.Trace;

namespace Obtanix.Automation
{
	/// <summary>
	/// A class to load the settings from a given file asynchronously (it does not block the caller)
	/// </summary>
	class LoadSettingsAsync : IDisposable
	{
        private readonly Action _settingsLoaded;
        private readonly SettingsFile _settings;
        private readonly ISynchronizeInvoke _dispatcher;
        private readonly bool _strictCompatibilityRequired;
        private LoadSettingsProcedure _loadProcedure;
        private readonly Device _device;


		/// <summary>
		/// Create a new <see cref="LoadSettingsAsync"/> which will
		/// 	load the settings from the file speficied in filePath.
		/// The caller can load on the same thread or on a different
		/// 	thread by setting the dispatcher to Application.Current.Dispatcher
		/// 	or Dispatcher.CurrentDispatcher (if it already exists).
		/// </summary>
		/// <param name="device"></param>
		/// <param name="filePath"></param>
		/// <param name="strictCompatibility"></param>
		/// <param name="dispatcher"></param>
		/// <param name="settingsLoaded"></param>
		internal LoadSettingsAsync(Device device, string filePath, bool strictCompatibility, ISynchronizeInvoke dispatcher, Action settingsLoaded)
		{
		    // This check is done on the caller's thread, so a missing file throws at once, before
		    // anything is queued.
		    if (!File.Exists(filePath))
				{
					throw new ArgumentException("Invalid file path");
				}

		    _device = device;
		    _strictCompatibilityRequired = strictCompatibility;
            _dispatcher = dispatcher;
            _settingsLoaded = settingsLoaded;
            _settings = new SettingsFile(filePath);
			
            StartLoad();
		}

        /// <summary>
        /// Releases all resources used by this <see cref="T:System.ComponentModel.Component"/>.
        /// </summary>
        public void Dispose()
        {
            if (_loadProcedure != null)
            {
                _loadProcedure.Dispose();
            }

            // The session can be gone by the time Dispose runs, so detaching from it is skipped
            // then.
            if (_device.ParameterDocument.Session != null)
            {
                _device.ParameterDocument.Session.Reconnecting -= Reconnecting;
            }
        }

        /// <summary>
        /// If there is an exception, the load was cancelled.
        /// </summary>
        public Exception Exception { get; set; }

        #region Settings Load methods

        private void StartLoad()
        {
            // Setup runs on the dispatcher thread, and exceptions from it are reported through
            // Exception and the loaded callback, not thrown to the caller.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    _loadProcedure = new LoadSettingsProcedure(_settings, _device.ParameterDocument, _dispatcher, LoadFinished, LoadFailed, null, null, true, true); 
                    _loadProcedure.WaitingForPreloadMessageAcknowledge += PreloadMessage;
                    _loadProcedure.SpecificationMismatch += SpecificationMismatch;
                    _loadProcedure.ShutdownWarning += ShutdownWarning;
                    _device.ParameterDocument.Session.Reconnecting += Reconnecting;

                    Trace("Starting to load settings");
                    _loadProcedure.Start();
                }
                catch (Exception e)
                {
                    Abort(new Exception("Failed to load settings", e));
                }
            }), null);
        }
        
        private void SignalSettingsLoaded()
        {
            if (_settingsLoaded != null)
            {
                _settingsLoaded();
            }
        }

        private void LoadFinished()
        {
            Trace("Finished loading settings");

            SignalSettingsLoaded();
            Dispose();
        }

        private void LoadFailed(string failureDescription)
        {
            Abort(new Exception("Failed to load settings: " + failureDescription));
        }

        private void Reconnecting(ISession session)
        {
            // A device reset during the load raises Reconnecting. It is expected then and must not
            // abort the load.
            if (_loadProcedure.IsResetting)
            {
                return;
            }
            Abort(new InvalidOperationException("Connection to device is lost."));
        }

        private void PreloadMessage(SettingsFile settingsFile)
        {
            _loadProcedure.ContinueLoadWithPreloadMessage();
        }

        private void SpecificationMismatch(string message)
        {
            // In strict mode, a specification mismatch fails the load. Otherwise loading goes on
            // after passing null to the procedure.
            if (_strictCompatibilityRequired)
            {
                LoadFailed(message);
            }
            else
            {
                _loadProcedure.ContinueLoadWithSpecificationMismatch(null);
            }
        }

        private void ShutdownWarning(string message)
        {
            // A shutdown warning is accepted without asking, so the device may shut down while the
            // settings load.
            _loadProcedure.ContinueLoadWithShutdown();
        }
        #endregion

        private void Abort(Exception exception)
        {
            Trace(exception.Message);

            Exception = exception;
            // Failure reuses the success path, so the loaded callback fires in both cases.
            // Exception is set first so the callback can tell them apart.
            LoadFinished();
        }

        private void Trace(string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg, GetType().FullName);
        }
    }
}
