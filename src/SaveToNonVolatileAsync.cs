/*
 * Saves a device's volatile parameter values to non-volatile memory without blocking the caller.
 * The constructor queues the work on the dispatcher. That work subscribes to session reconnects
 * and starts the document save with success and failure callbacks. Success, a failure report, a
 * thrown exception and a reconnect all end in SaveFinished. So the completion action runs in each
 * case, and a non-null Exception marks a failure. SaveFinished then calls Dispose, which drops the
 * reconnect subscription.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.Settings;

namespace Obtanix.Automation
{
    /// <summary>
    /// Asynchronously saves parameter values in volatile memory to non-volatile memory.
    /// </summary>
    internal class SaveToNonVolatileAsync : IDisposable
    {
        private readonly Action _saveCompleted;

        private readonly ISynchronizeInvoke _dispatcher;

        private readonly Device _device;

        /// <summary>
        /// Saves parameter values from volatile to non-volatile memory on a device asynchronously.
        /// </summary>
        internal SaveToNonVolatileAsync(Device device, ISynchronizeInvoke dispatcher, Action saveCompleted)
        {
            _device = device;
            _dispatcher = dispatcher;
            _saveCompleted = saveCompleted;

            // The save is queued before the constructor returns, so the completion action may run
            // before the caller has stored this instance.
            StartSave();
        }

        public void Dispose()
        {
            // The check keeps Dispose from throwing when the document has no session.
            if (_device.ParameterDocument.Session != null)
            {
                _device.ParameterDocument.Session.Reconnecting -= Reconnecting;
            }
        }

        /// <summary>
        /// If non-null, contains the last exception.
        /// </summary>
        public Exception Exception { get; set; }

        private void StartSave()
        {
            _dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Subscribing before Save lets a reconnect during the save turn into a
                    // failure. If Session is null, this throws and is caught below as a failure.
                    _device.ParameterDocument.Session.Reconnecting += Reconnecting;

                    Trace("Starting to save to nonvolatile memory.");
                    _device.ParameterDocument.Save(SaveFinished, SaveFailed, _dispatcher);
                }
                catch(Exception exception)
                {
                    Abort(new Exception("Failed to save to nonvolatile memory", exception));
                }
            }), null);
        }

        private void SignalSaveCompleted()
        {
            if (_saveCompleted != null)
            {
                _saveCompleted();
            }
        }

        private void SaveFinished()
        {
            Trace("Finished saving to nonvolatile memory.");
            SignalSaveCompleted();
            Dispose();
        }

        private void SaveFailed(string failureDescription)
        {
            Abort(new Exception("Failed to save to nonvolatile memory: " + failureDescription));
        }

        private void Reconnecting(ISession session)
        {
            // The pending save is cancelled first, and then the lost connection is reported
            // through the normal completion path.
            _device.ParameterDocument.CancelSave();
            Abort(new InvalidOperationException("Connection to device is lost."));
        }

        /// <summary>
        /// Save settings from the device failed with the 
        /// specified exception.
        /// </summary>
        /// <param name="exception"></param>
        private void Abort(Exception exception)
        {
            Trace(exception.Message);
            Exception = exception;
            // Failures reuse the success path, so the callback and the unsubscribe in Dispose run
            // here too.
            SaveFinished();
        }

        private void Trace(string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg, GetType().FullName);
        }
    }
}
