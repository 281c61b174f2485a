using System;
using System.ComponentModel;
using System.Collections.Generic;
using Obtanix.DataAccess;
using Obtanix.Sid.Descriptors;
using Obtanix.Settings;
using Trace=System.Diagnostics.Trace;

namespace Obtanix.Automation
{
	/// <summary>
	/// A class to save the settings to a given file asynchronously (it does not block the caller)
	/// </summary>
	class SaveSettingsAsync : IDisposable
	{
        private readonly SettingsFile _settings;
        private readonly ISynchronizeInvoke _dispatcher;
        private readonly string[] _settingsGroupNames;
        private readonly string _notes;
        private SaveSettingsProcedure _saveProcedure;
        private Device _device;
        private readonly Action _settingsSaved;
		/// <summary>
		/// Create a new <see cref="SaveSettingsAsync"/> which will
		/// 	save the settings to the file speficied in filePath.
		/// The caller can save on the same thread or on a different
		/// 	thread by setting the dispatcher to Application.Current.Dispatcher
		/// 	or Dispatcher.CurrentDispatcher (if it already exists).
		/// The notes will be annotated within the settings file.
		/// Settings must be committed to storage on the device.
		/// </summary>
        /// <param name="device"></param>
		/// <param name="filePath"></param>
		/// <param name="settingsGroupNames"></param>
		/// <param name="notes"></param>
		/// <param name="dispatcher"></param>
		/// <param name="settingsSaved"></param>
		internal SaveSettingsAsync(Device device, string filePath, string[] settingsGroupNames, string notes, 
            ISynchronizeInvoke dispatcher, Action settingsSaved)
		{
		    _device = device;
            _settingsGroupNames = settingsGroupNames;
		    _notes = notes;
            _dispatcher = dispatcher;
            _settingsSaved = settingsSaved;
            // The settings file object is created from the path without checking that the file
            // exists; the file is the save target.
            _settings = new SettingsFile(filePath);
			
            StartSave();
		}

        /// <summary>
        /// Releases all resources used by this <see cref="T:System.ComponentModel.Component"/>.
        /// </summary>
        public void Dispose()
        {
            // Dispose can run before the queued start, in which case the procedure is null and the
            // unsubscribe below has nothing attached.
            if (_saveProcedure != null)
            {
                _saveProcedure.Dispose();
            }

            // Assumes the session is not null, unlike LoadSettingsAsync, which checks it.
            _device.ParameterDocument.Session.Reconnecting -= Reconnecting;
        }

        /// <summary>
        /// If there is an exception, the save was cancelled.
        /// </summary>
        public Exception Exception { get; set; }

        #region Settings Save methods

        private void StartSave()
        {
            // Setup runs on the dispatcher thread. Errors thrown there go to Abort, not to the
            // constructor's caller.
            _dispatcher.BeginInvoke(new Action(() =>
            { 
                try
                {
                    _saveProcedure = new SaveSettingsProcedure(_device.ParameterDocument, _settings, true, false, SaveFinished, SaveFailed);
                    _saveProcedure.ReadyForGroups += ReadyForGroups;
                    _saveProcedure.ReadyForNotes += ReadyForNotes;
                    _device.ParameterDocument.Session.Reconnecting += Reconnecting;

                    Trace("Starting to save settings");
                    _saveProcedure.Start();
                }
                catch (Exception e)
                {
                    Abort(new Exception("Failed to save settings", e));
                }
            }), null);
        }

        private void SignalSettingsSaved()
        {
            if (_settingsSaved != null)
            {
                _settingsSaved();
            }
        }

        private void SaveFinished()
        {
            Trace("Finished saving settings");

            // The same path handles success and Abort; callers tell them apart only through the
            // Exception property.
            SignalSettingsSaved();
            Dispose();
        }

        private void SaveFailed(string failureDescription)
        {
            Abort(new Exception("Failed to save settings: " + failureDescription));
        }
        
        private void ReadyForGroups(IParameterDocument parameterDocument)
        {
            List <GroupDescriptor> selectedGroupList = new List<GroupDescriptor>();
            bool groupFoundFlag ;
            // Every requested name must match a group name exactly, with ordinal and
            // case-sensitive comparison. The first unknown name aborts the whole save, and a name
            // given twice selects that group twice.
            foreach (string settingsGroupName in _settingsGroupNames ?? new string[0])
            {
            	groupFoundFlag = false;
                foreach (GroupDescriptor groupDescriptor in parameterDocument.SidDocument.GroupDescriptors.Values)
                {
                    if (groupDescriptor.Name.Equals(settingsGroupName))
                    {
                    	selectedGroupList.Add(groupDescriptor);
                    	groupFoundFlag = true;
                        break;
                    }
				}
				if (!groupFoundFlag)
				{
                    Abort(new Exception("Invalid group name: " + settingsGroupName));
                    return;
				}
            }
            _saveProcedure.ContinueSaveWithGroups(selectedGroupList);
        }

        private void ReadyForNotes()
        {
            _saveProcedure.ContinueSaveWithNotes(_notes, _dispatcher);
        }

        #endregion

        private void Reconnecting(ISession session)
        {
            // Any reconnect aborts the save; unlike settings loading, no reset is expected here.
            Abort(new InvalidOperationException("Connect to device is lost."));
        }

        private void Abort(Exception exception)
        {
            Trace(exception.Message);

            Exception = exception;
            SaveFinished();
        }

        private void Trace(string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg, GetType().FullName);
        }
    }
}
