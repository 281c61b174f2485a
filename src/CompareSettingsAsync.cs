using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Automation
{
    /// <summary>
    /// Encapsulates asynchronous saving of device settings, and comparing to settings in another settings file.
    /// </summary>
    internal class CompareSettingsAsync : IDisposable
    {
        #region Private Fields

        private Action _finished;

        private readonly SettingsFile _originalSettings;
        
        private readonly SettingsFile _deviceSettings;

        private readonly ISynchronizeInvoke _dispatcher;

        private readonly string[] _settingsGroupNames;

        private readonly string _temporarySettingsFilePath;

        private SaveSettingsProcedure _saveProcedure;

        private Device _device;

        private bool _settingsMatch;

        private bool _disposed;

        #endregion Private Fields

        /// <summary>
        /// Creates an instance for asynchronously save device settings, and comparing the values of those settings to a
        /// specified local settings file.
        /// </summary>
        internal CompareSettingsAsync(Device device, string filePath, string[] settingsGroupNames, 
            ISynchronizeInvoke dispatcher, Action finished)
        {
            // Arguments are stored before the settings file is read, so an early Abort already has
            // the finished callback to signal.
            _device = device;
            _settingsGroupNames = settingsGroupNames;
            _dispatcher = dispatcher;
            _finished = finished;

            // A read failure is turned into an ArgumentException and reported through Abort rather
            // than thrown, so the caller learns of it through Exception and the finished callback.
            try
            {
                // Construct this now to make sure exceptions can be caught in every thread.
                _originalSettings = new SettingsFile(filePath);
                _originalSettings.Read();
            }
            catch(Exception)
            {
                var exception = new ArgumentException("Error reading the settings file: "
                    + _originalSettings.FilePath + ". The file may not be a valid settings file.");
                Abort(exception);
                return;
            }

            // The path ends in the local time to the second and a unique part, so two compares
            // started within the same second get files of their own.
            _temporarySettingsFilePath = CreateTemporarySettingsFilePath();

            _deviceSettings = new SettingsFile(_temporarySettingsFilePath);

            // Saving starts at construction; the rest of the work runs as callbacks on the
            // dispatcher.
            StartSave();
        }

        #region Properties

        /// <summary>
        /// If non-null, contains the last exception.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Holds a value only after the comparison has run; after an abort it stays false, so check
        /// Exception first.
        /// </summary>
        public bool SettingsMatch { get { return _settingsMatch; } }

        #endregion Properties

        /// <summary>
        /// Disposes the settings compare and deletes the device settings.
        /// </summary>
        public void Dispose()
        {
            // Dispose runs on every completion path and may also be called by the owner, so a
            // second call must do nothing.
            if(_disposed)
            {
                return;
            }

            _disposed = true;

            if (_originalSettings != null)
            {
                _originalSettings.Dispose();
            }

            if (_saveProcedure != null)
            {
                _saveProcedure.Dispose();
            }

            if (_deviceSettings != null)
            {
                _deviceSettings.Dispose();

                // The temporary file is deleted only after its SettingsFile is disposed, so no
                // handle is still open on it.
                if (File.Exists(_temporarySettingsFilePath))
                {
                    File.Delete(_temporarySettingsFilePath);
                }
            }
        }

        #region Private Methods

        private string CreateTemporarySettingsFilePath()
        {
            // Example: "__DeviceSettings.2000-Jan-05 14.03.09.<guid>.wset" in the user's temp
            // folder. The month name follows the current culture.
            return Path.GetTempPath() + "__DeviceSettings." + DateTime.Now.ToString("yyyy-MMM-dd HH.mm.ss") + "."
                + Guid.NewGuid().ToString("N") + ".wset";
        }

        private void StartSave()
        {
            // The save procedure is built and started on the dispatcher's thread, so its callbacks
            // arrive on that thread as well.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The save writes into the temporary settings file. It calls SaveFinished or
                    // SaveFailed when done, and stops partway to ask for groups and notes.
                    _saveProcedure = new SaveSettingsProcedure(_device.ParameterDocument, _deviceSettings, true,
                        false, SaveFinished, SaveFailed);

                    _saveProcedure.ReadyForGroups += ReadyForGroups;
                    _saveProcedure.ReadyForNotes += ReadyForNotes;

                    Trace("Starting to save settings");
                    _saveProcedure.Start();
                }
                catch(Exception exception)
                {
                    // A failure during setup ends the compare through the same Abort path as a
                    // failed save.
                    Abort(new Exception("Failed to save settings", exception));
                }
            }), null);
        }

        private void SignalFinished()
        {
            if (_finished != null)
            {
                _finished();
            }
        }

        private void SaveFinished()
        {
            Trace("Finished saving settings");

            CompareSettings();
        }

        private void SaveFailed(string failureDescription)
        {
            Abort(new Exception("Failed to save settings: " + failureDescription));
        }

        /// <summary>
        /// Each requested group name must match a group in the device's description exactly,
        /// including case. A null list passes an empty group list on to the save.
        /// </summary>
        private void ReadyForGroups(IParameterDocument parameterDocument)
        {
            var groupDescriptors = new List<GroupDescriptor>();

            if (_settingsGroupNames != null)
            {
                foreach(var name in _settingsGroupNames)
                {
                    bool found = false;

                    foreach(var groupDescriptor in parameterDocument.SidDocument.GroupDescriptors.Values)
                    {
                        if (groupDescriptor.Name.Equals(name))
                        {
                            groupDescriptors.Add(groupDescriptor);
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        // Abort signals finished and disposes, so the save is not continued.
                        Abort(new Exception("Invalid group name: " + name));
                        return;
                    }
                }
            }

            // The save waits here until groups are supplied, so this call must be made on every
            // path that does not abort, even an empty one.
            _saveProcedure.ContinueSaveWithGroups(groupDescriptors);
        }

        private void ReadyForNotes()
        {
            _saveProcedure.ContinueSaveWithNotes("Temporary settings for comparison", _dispatcher);
        }

        private void CompareSettings()
        {
            Trace("Comparing settings");

            // Name differences are checked both ways because each call reports only one side.
            // Values are compared only once the two sets of names agree.
            _settingsMatch = (_originalSettings.GetSettingNameDifferences(_deviceSettings).Length == 0) &&
                (_deviceSettings.GetSettingNameDifferences(_originalSettings).Length == 0) &&
                (_originalSettings.GetParameterValueDifferences(_deviceSettings).Length == 0);

            CompareFinished();
        }

        private void CompareFinished()
        {
            Trace("Compare finished");

            // Callers are told the compare is finished before Dispose deletes the temporary file.
            SignalFinished();

            // Disposing here as an attempt to reduce memory usage
            Dispose();
        }

        /// <summary>
        /// Save settings from the device failed with the 
        /// specified exception.
        /// </summary>
        /// <param name="exception"></param>
        private void Abort(Exception exception)
        {
            // Every failure ends like a success: Exception is set, then finished is signalled and
            // the object is disposed.
            Trace(exception.Message);
            Exception = exception;
            CompareFinished();
        }

        private void Trace(string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg, GetType().FullName);
        }

        #endregion Private Methods
    }
} 
