using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Obtanix.DataAccess;
using Obtanix.Sid;

namespace Obtanix.Automation
{
    public class Session : IDisposable
    {
        #region Private Fields

        private const string DefaultMessage = "ToolKit Automation";
        private const string ConnectedText = "Connected";
        private const string ConnectingText = "Connecting";
        private const string ReadingText = "Reading Values";
        private const string ReadingArraysText = "Reading Arrays";
        private const string ReadingEventText = "Reading Events";
        private const string WritingText = "Writing Values";
        private const string LoadSettingsText = "Loading Settings";
        private const string SaveSettingsText = "Saving Settings";
        private const string CompareSettingsText = "Matching Device Settings";
        private const string LoadApplicationText = "Loading Application";
        private const string SaveToNonvolatileText = "Saving To Nonvolatile Memory";
        private const int MaxNotifyIconTextLength = 63; // 127 - 64.

        private Form _threadBlocker;
        private Form _dispatcher;
        private readonly string _deviceId;
        private readonly ISidDocumentProvider _sidDocumentProvider;
        private readonly IServiceProvider _serviceProvider;
        private INetwork _network;
        private ISession _session;
        private Device _device;
        private DeviceBuilder _deviceBuilder;
        private readonly NotifyIcon _notifyIcon;
        private ContextMenu _closeContextMenu;
        private ContextMenu _cancelContextMenu;
        private object _securityCredentials;
        private CultureInfo _cultureInfo = CultureInfo.CurrentCulture;

        #endregion

        #region Ctor

        internal Session(INetwork network, string deviceId, ISidDocumentProvider sidDocumentProvider, object securityCredentials, Form dispatcher, IServiceProvider serviceProvider)
        {
            if (network == null)
            {
                throw new ArgumentException("Network cannot be null.");
            }
            // Only the type name of the credentials is traced, never their contents.
            Trace(string.Format("network={0}; device={1}; {2}", network.ToString(), deviceId, securityCredentials == null ? "" : securityCredentials.GetType().Name));
            // The Close Session item disposes the whole session. It is the tray menu whenever no
            // operation is running.
            _closeContextMenu = new ContextMenu(new[] { new MenuItem("&Close Session", (sender, e) => Dispose()) });
            _cancelContextMenu = new ContextMenu(new[] { new MenuItem("&Cancel", ContextMenuClick) });
            _notifyIcon = new NotifyIcon();
            _notifyIcon.Icon = Obtanix.Automation.Properties.Resources.ToolKit;
            _notifyIcon.Visible = true;
            SetNotificationText(DefaultMessage + " - " + ConnectingText);
            ResetContextMenu();
            SetupThreadBlocker();
            _network = network;
            _dispatcher = dispatcher;
            _sidDocumentProvider = sidDocumentProvider;
            _serviceProvider = serviceProvider;
            _deviceId = deviceId;
            _securityCredentials = securityCredentials;
            try
            {
                _threadBlocker.Load += (sender, ea) =>
                    {
                        _dispatcher.BeginInvoke(new Action(CreateDeviceBuilder));
                    };
                // ShowDialog runs a modal message loop on the calling thread and returns only once
                // DialogResult is set, by DeviceBuilt, ConnectFailed or Abort. Work is posted from
                // Load through BeginInvoke so it starts after the loop is running, and its
                // callbacks can then end the wait.
                _threadBlocker.ShowDialog();
            }
            catch (Exception ex)
            {
                Abort(ex);
            }
            // Abort records the failure in Exception through LogException and disposes the
            // session, so a failed connect leaves the constructor by throwing that exception.
            if (Exception != null)
            {
                throw Exception;
            }
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
            // The dispatcher is cleared first so that ValidateDispatcher rejects any later call.
            _dispatcher = null;
            if (_deviceBuilder != null)
            {
                _deviceBuilder.Dispose();
            }
            if (_device != null)
            {
                _device.Dispose();
            }
            if (_threadBlocker != null)
            {
                _threadBlocker.Close();
            }
            _notifyIcon.Dispose();
            // The Disposed callback runs at most once, because it is cleared after being invoked,
            // even though Dispose can be reached several times (Close, the tray menu, Abort).
            if (Disposed != null)
            {
                Disposed(this);
                Disposed = null;
            }
        }

        internal Action<Session> Disposed { get; set; }

        #endregion

        #region Methods

        private void Connect()
        {
        }

        /// <summary>
        /// Runs on the dispatcher, posted from the constructor's Load handler. A failure while
        /// constructing the builder aborts the session, which also ends the constructor's modal
        /// wait.
        /// </summary>
        private void CreateDeviceBuilder()
        {
            try
            {
                _deviceBuilder = new DeviceBuilder(_network, _deviceId, _sidDocumentProvider, _securityCredentials, DeviceBuilt, ConnectFailed, SelectDevice, _dispatcher, _serviceProvider);
            }
            catch (Exception ex)
            {
                Abort(ex);
            }
        }

        #endregion

        #region Properties

        public Exception Exception { get; private set; }

        /// <summary>
        /// Valid only after DeviceBuilt has set the session.
        /// </summary>
        private string ActiveText
        {
            get { return ConnectedText + " - " + _session.DeviceNetworkId; }
        }

        /// <summary>
        /// The order of checks matters: a user cancel wins over a recorded exception, and
        /// "Operation failed." is used only when neither applies.
        /// </summary>
        private string ErrorStatus
        {
            get
            {
                // This reads the most recent blocker, which is the one for the operation that just
                // ended.
                if (_threadBlocker.DialogResult == DialogResult.Cancel)
                {
                    return "User cancelled.";
                }
                else if (Exception != null)
                {
                    return Exception.Message;
                }
                else
                {
                    return "Operation failed.";
                }
            }
        }

        #endregion

        #region IDisposable Members

        public void Close()
        {
            Dispose();
        }

        #endregion

        /// <summary>
        /// Gets and sets the <see cref="CultureInfo"/> for the <see cref="Session"/>.
        /// </summary>
        public CultureInfo Culture
        {
            get { return _cultureInfo; }
            set { _cultureInfo = value; }
        }

        /// <summary>
        /// Reads values for the specified list of parameters. If a given 
        /// value cannot be read, <see cref="Value.Status"/> is set to one 
        /// of the following strings (or <see cref="Exception.Message"/> if 
        /// an exception was thrown):
        /// 
        /// <para>
        /// "User cancelled.":   The operation was cancelled via user interaction (
        /// right-clicking on the blue 'T' icon in the system tray and clicking 
        /// 'Cancel Reading Values)
        /// 
        /// </para>
        /// <para>
        /// "Operation failed.": When <see cref="Abort(Exception)"/> is called publicly 
        /// without passing an exception, or when the thread blocker exits for some unknown reason.
        /// 
        /// </para>
        /// </summary>
        public Value[] ReadValues(string[] parameterNames)
        {
            ValidateDispatcher();
            ValueReader valueReader = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(ReadingText);
                // Every public operation follows the same pattern. It sets up a fresh blocker,
                // shows the operation in the tray, and posts the work to the dispatcher once the
                // blocker loads. It then waits modally until OperationComplete (OK), a tray cancel
                // (Cancel) or a failure (Abort) sets DialogResult.
                _threadBlocker.Load += (sender, ea) =>
                    {
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                ValidateConnection();
                                valueReader = new BasicReader(parameterNames, _device.ParameterDocument, OperationComplete, _network.ApplicationProtocolFactory);
                            }
                            catch (Exception ex)
                            {
                                // The exception is raised on the dispatcher, not on the caller's
                                // thread. It is stored, and the blocker is aborted so that
                                // ShowDialog returns and the caller's thread rethrows it.
                                SwitchExceptionContext(ex);
                            }
                        }));
                    };
                _threadBlocker.ShowDialog();
                // A tray cancel leaves Exception null, so it does not throw here. The missing
                // results are filled in further down with "User cancelled.".
                if (Exception != null)
                {
                    throw Exception;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            // The reader may hold fewer values than were requested, for example after a cancel or
            // a failure. ReadValues pads the result to one entry per requested name. If the reader
            // was never created, the null Values below throws.
            return ReadValues<ICollection, Value>(valueReader.Values, parameterNames.Length);
        }

        /// <summary>
        /// Reads arrays for the specified list of parameters. If a given 
        ///  value cannot be read, <see cref="ArrayValue.Status"/> is set to one 
        ///  of the following strings (or <see cref="Exception.Message"/> if an exception was thrown):
        /// 
        /// <para>
        /// "User cancelled.":   The operation was cancelled via user interaction (
        /// right-clicking on the blue 'T' icon in the system tray and clicking 
        /// 'Cancel Reading Arrays)
        /// 
        /// </para>
        /// <para>
        /// "Operation failed.": When <see cref="Abort(Exception)"/> is called publicly 
        /// without passing an exception, or when the thread blocker exits for some unknown reason.
        /// 
        /// </para>
        /// </summary>
        public ArrayValue[] ReadArrays(string[] parameterNames)
        {
            ValidateDispatcher();
            ArrayReader arrayReader = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(ReadingArraysText);
                _threadBlocker.Load += (sender, ea) =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                                                        {
                                                            try
                                                            {
                                                                ValidateConnection();
                                                                arrayReader = new ArrayReader(parameterNames, _device.ParameterDocument,
                                                                    OperationComplete, _network.ApplicationProtocolFactory);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                SwitchExceptionContext(ex);
                                                            }
                                                        }), null);
                };
                _threadBlocker.ShowDialog();
                if (Exception != null)
                {
                    throw Exception;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }

            return ReadValues<ICollection, ArrayValue>(arrayReader.Values, parameterNames.Length);
        }

        /// <summary>
        /// Reads lookup tables for the specified list of parameters.  If a given
        /// value cannot be read, <see cref="LookupTableValue.Status"/> is set to one
        /// of the following strings (or <see cref="Exception.Message"/> if an exception was thrown):
        /// 
        /// <para>
        /// "User cancelled.":   The operation was cancelled via user interaction 
        /// (right-clicking on the blue 'T' icon in the system tray and clicking 
        /// 'Cancel Reading Arrays' )
        /// </para>
        /// <para>
        /// "Operation failed.": When <see cref="Abort(Exception)"/> is called publicly 
        /// without passing an exception, or when the thread blocker exits for some 
        /// unknown reason.
        /// </para>
        /// 
        /// <para>
        /// For all values, if the operation was successful, <see cref="ArrayValue.Status"/> 
        /// is set to <see cref="string.Empty"/>.
        /// </para>
        /// </summary>
        public LookupTableValue[] ReadLookupTables(string[] parameterNames)
        {
            ValidateDispatcher();
            LookupTableReader tableReader = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(ReadingArraysText);
                _threadBlocker.Load += (sender, ea) =>
                                        {
                                            _dispatcher.BeginInvoke(new Action(() =>
                                                                                {
                                                                                    try
                                                                                    {
                                                                                        ValidateConnection();
                                                                                        tableReader = new LookupTableReader(parameterNames,
                                                                                            _device.ParameterDocument, OperationComplete, _network.ApplicationProtocolFactory);
                                                                                    }
                                                                                    catch (Exception ex)
                                                                                    {
                                                                                        SwitchExceptionContext(ex);
                                                                                    }
                                                                                }), null);
                                        };
                _threadBlocker.ShowDialog();
                if (Exception != null)
                {
                    throw Exception;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            return ReadValues<ICollection, LookupTableValue>(tableReader.Values, parameterNames.Length);
        }


        /// <summary>
        /// Pads the result with error entries until it holds at least expectedCount items. Each
        /// padding entry is created through the T2 constructor taking (DateTime, string, object),
        /// so every T2 used here must have that constructor. A collection that is already long
        /// enough is returned unchanged, even when it holds more than expectedCount items.
        /// </summary>
        private T2[] ReadValues<T1, T2>(T1 values, int expectedCount) where T1 : ICollection where T2 : IValue
        {
            List<T2> result = new List<T2>();
            int countFound = 0;
            if (values != null)
            {
                // The collection must also be an IEnumerable<T2>. Otherwise the "as" yields null
                // and the List constructor throws.
                result = new List<T2>(values as IEnumerable<T2>);
                countFound = result.Count;
            }
            if (countFound < expectedCount)
            {
                for (int x = countFound; x < expectedCount; x++)
                {
                    // Every padding entry gets the same ErrorStatus, read at the moment the call
                    // returns. For example, with 5 names and 3 values read, entries 4 and 5 carry
                    // "User cancelled." if the tray cancel was used.
                    result.Add((T2)Activator.CreateInstance(typeof(T2), DateTime.Now, ErrorStatus, null));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Reads events for the specified parameter. If the event log cannot be read,
        /// <see cref="EventValue.Status"/>  is set to one 
        /// of the following strings (or <see cref="Exception.Message"/> if an exception was thrown):
        /// 
        /// <para>
        /// "User cancelled.":   The operation was cancelled via user interaction (
        /// right-clicking on the blue 'T' icon in the system tray and clicking 
        /// 'Cancel Reading Events)
        /// 
        /// </para>
        /// <para>
        /// "Operation failed.": When <see cref="Abort(Exception)"/> is called publicly 
        /// without passing an exception, or when the thread blocker exits for some unknown reason.
        /// 
        /// </para>
        /// </summary>
        public EventValue ReadEvents(string parameterName)
        {
            ValidateDispatcher();
            EventReader eventReader = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(ReadingEventText);
                _threadBlocker.Load += (sender, ea) =>
                                        {
                                            _dispatcher.BeginInvoke(new Action(() =>
                                                                                {
                                                                                    try
                                                                                    {
                                                                                        ValidateConnection();
                                                                                        eventReader = new EventReader(parameterName,
                                                                                            _device.ParameterDocument,
                                                                                            OperationComplete);
                                                                                    }
                                                                                    catch (Exception ex)
                                                                                    {
                                                                                        SwitchExceptionContext(ex);
                                                                                    }
                                                                                }));
                                        };
                _threadBlocker.ShowDialog();
                if (Exception != null)
                {
                    throw Exception;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            // The reader is null when it could not be created. The caller then gets an EventValue
            // with an empty event list and ErrorStatus, and no exception is thrown.
            if (eventReader == null)
            {
                return new EventValue(DateTime.Now, ErrorStatus, new List<Event>());
            }
            else
            {
                return eventReader.Events;
            }
        }

        /// <summary>
        /// Writes the given (string) value to the specified parameter. 
        /// If an error occurs, the corresponding error message is returned in the array.
        /// </summary>
        public string[] WriteValues(string[] parameterNames, string[] values)
        {
            return WriteValues(parameterNames, (IList)values);
        }

        /// <summary>
        /// Writes the given value to the specified parameter. Strings (from
        /// the command-line), <see cref="Obtanix.ToolKit.Value"/> and 
        /// <see cref="Obtanix.Automation.Value"/> are converted correctly.
        /// If an error occurs, the corresponding error message is returned in the array.
        /// <para>
        /// When passing an enumerated value, you can use the 
        /// <see cref="Obtanix.Automation.EnumeratedValue"/> to specify the display name (this
        /// also works for the command line).
        /// </para>
        /// </summary>
        public string[] WriteValues(string[] parameterNames, IList values)
        {
            ValidateDispatcher();
            ValueWriter valueWriter = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(WritingText);
                _threadBlocker.Load += (sender, ea) =>
                                        {
                                            _dispatcher.BeginInvoke(new Action(() => 
                                            {
                                                try
                                                {
                                                    ValidateConnection();
                                                    // The session culture is passed to the writer, which
                                                    // uses it when converting the given values.
                                                    valueWriter = new BasicWriter(parameterNames, values, _device.ParameterDocument,
                                                        OperationComplete, _cultureInfo, _network.ApplicationProtocolFactory);
                                                }
                                                catch (Exception ex)
                                                {
                                                    SwitchExceptionContext(ex);
                                                }
                                            }));
                                        };
                _threadBlocker.ShowDialog();
                if (Exception != null)
                {
                    throw Exception;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            return GetErrorMessages(valueWriter, parameterNames.Length);
        }

        /// <summary>
        /// Writes the given (string array) values to the specified parameter. 
        /// If an error occurs, the corresponding error message is returned in the array.
        /// </summary>
        public string[] WriteArrays(string[] parameterNames, string[][] values)
        {
            return WriteArrays(parameterNames, (IList)values);
        }

        /// <summary>
        /// Writes the given value to the specified parameter. Strings (from
        /// the command-line), <see cref="Obtanix.ToolKit.ArrayValue"/> and 
        /// <see cref="Obtanix.Automation.ArrayValue"/> are converted correctly.
        /// If an error occurs, the corresponding error message is returned in the array.
        /// <para>
        /// When passing an enumerated value, you can use the 
        /// <see cref="Obtanix.Automation.EnumeratedValue"/> to specify the display name (this
        /// also works for the command line).
        /// </para>
        /// </summary>
        public string[] WriteArrays(string[] parameterNames, IList values)
        {
            ValidateDispatcher();
            ValueWriter arrayWriter = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(WritingText);
                _threadBlocker.Load += (sender, ea) =>
                                        {
                                            _dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                try
                                                {
                                                    ValidateConnection();
                                                    arrayWriter = new ArrayWriter(parameterNames, values, _device.ParameterDocument,
                                                        OperationComplete, _cultureInfo, _network.ApplicationProtocolFactory);
                                                }
                                                catch (Exception ex)
                                                {
                                                    SwitchExceptionContext(ex);
                                                }
                                            }));
                                        };
                _threadBlocker.ShowDialog();
                if (Exception != null)
                {
                    throw Exception;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            return GetErrorMessages(arrayWriter, parameterNames.Length);
        }

        /// <summary>
        /// Writes the given (<see cref="Obtanix.Automation.LookupTableValue"/>) values to the specified parameter. 
        /// If an error occurs, the corresponding error message is returned in the array.
        /// </summary>
        public string[] WriteLookupTables(string[] parameterNames, LookupTableValue[] values)
        {
            return WriteLookupTables(parameterNames, (IList)values);
        }

        /// <summary>
        /// Writes the given (<see cref="Obtanix.Automation.LookupTableValue"/>) values to the specified parameter. 
        /// If an error occurs, the corresponding error message is returned in the array.
        /// </summary>
        public string[] WriteLookupTables(string[] parameterNames, IList values)
        {
            ValidateDispatcher();
            LookupTableWriter lookupWriter = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(WritingText);
                _threadBlocker.Load += (sender, ea) =>
                                        {
                                            _dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                try
                                                {
                                                    ValidateConnection();
                                                    lookupWriter = new LookupTableWriter(parameterNames,
                                                        values, _device.ParameterDocument, OperationComplete,
                                                        _cultureInfo, _network.ApplicationProtocolFactory);
                                                }
                                                catch (Exception ex)
                                                {
                                                    SwitchExceptionContext(ex);
                                                }
                                            }));
                                        };
                _threadBlocker.ShowDialog();
                if (Exception != null)
                {
                    throw Exception;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            return GetErrorMessages(lookupWriter, parameterNames.Length);
        }

        /// <summary>
        /// Builds one message per requested name. Writer messages are used as given, and any
        /// missing entries are filled with ErrorStatus. For example, 4 names with 2 writer messages
        /// give those 2 followed by 2 copies of ErrorStatus. A null writer gives ErrorStatus for
        /// every name.
        /// </summary>
        private string[] GetErrorMessages(ValueWriter valueWriter, int expectedCount)
        {
            List<string> errorMessages = new List<string>(); int countFound = 0;
            if (valueWriter != null)
            {
                errorMessages = new List<string>(valueWriter.ErrorMessages);
                countFound = errorMessages.Count;
            }
            if (countFound < expectedCount)
            {
                for (int x = countFound; x < expectedCount; x++)
                {
                    errorMessages.Add(ErrorStatus);
                }
            }
            return errorMessages.ToArray();
        }

        /// <summary>
        /// Gets a sequential numerical value of the perisistent state (checksum)
        /// of the nonvolatile memory. <see cref="SaveToNonvolatileMemory()"/> 
        /// changes this value only when the nonvolatile memory contents are changed
        /// from their prior state. This enables users of the ToolKit Automation
        /// to determine whether it is necessary to save to the nonvolatile memory
        /// at all.
        /// </summary>
        public string ApplicationIdentifier
        {
            get
            {
                ValidateDispatcher();
                // The dispatcher is checked here, but the connection is not.
                return _device.Session.ApplicationId.ToString();
            }
        }

        /// <summary>
        /// Saves the current contents of the relevant volatile memory(s) to its corresponding nonvolatile memory.
        /// </summary>
        public void SaveToNonvolatileMemory()
        {
            ValidateDispatcher();
            SaveToNonVolatileAsync asyncOperation = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(SaveToNonvolatileText);
                _threadBlocker.Load += (sender, ea) =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            ValidateConnection();
                            asyncOperation = new SaveToNonVolatileAsync(_device, _dispatcher, OperationComplete);
                        }
                        catch (Exception ex)
                        {
                            SwitchExceptionContext(ex);
                        }
                    }));
                };
                _threadBlocker.ShowDialog();
                // The operation's own exception is checked before the session-level one, so a
                // failure reported by the operation takes precedence over the state recorded here.
                if (asyncOperation != null && asyncOperation.Exception != null)
                {
                    throw asyncOperation.Exception;
                }
                if (Exception != null)
                {
                    throw Exception;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            finally
            {
                // The operation object is disposed on success, failure and cancel alike, because
                // of the finally block.
                if (asyncOperation != null)
                {
                    asyncOperation.Dispose();
                }
            }
        }

        /// <summary>
        /// Loads a ToolKit settings file and optionally compares it to ensure that 
        /// all values in the settings file exist in the target.
        /// </summary>
        /// <param name="settingsFilePath">The settings file path.</param>
        /// <param name="strictCompatibility">Whether to ensure that all values in the settings file exist in the target.</param>
        public void LoadSettings(string settingsFilePath, bool strictCompatibility)
        {
            ValidateDispatcher();
            LoadSettingsAsync asyncOperation = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(LoadSettingsText);
                _threadBlocker.Load += (sender, ea) =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            ValidateConnection();
                            asyncOperation = new LoadSettingsAsync(_device, settingsFilePath, strictCompatibility, _dispatcher, OperationComplete);
                        }
                        catch (Exception ex)
                        {
                            SwitchExceptionContext(ex);
                        }
                    }));
                };
                _threadBlocker.ShowDialog();
                if (asyncOperation != null && asyncOperation.Exception != null)
                {
                    throw asyncOperation.Exception;
                }
                if (Exception != null)
                {
                    throw Exception;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            finally
            {
                if (asyncOperation != null)
                {
                    asyncOperation.Dispose();
                }
            }
        }


        /// <summary>
        /// Saves the current live-values to a configuration file (Xml16 file format). 
        /// </summary>
        /// <param name="settingsFilePath">The file path where the <see cref="Device"/>
        /// ToolKit settings file will be saved to.</param>
        /// <param name="settingsGroupNames">The names of the SetiingsGroups to save.
        /// 
        /// <para>E.g., PID1, PID2, ...
        /// If null or empty, all <see cref="ToolKit.Design.SettingsGroup"/> elements are
        /// saved to the file.</para>
        /// </param>
        ///  <param name="notes">
        /// Notes Text to be included in the saved settings file.
        /// </param>
        public void SaveSettings(string settingsFilePath, string[] settingsGroupNames, string notes)
        {
            ValidateDispatcher();
            SaveSettingsAsync asyncOperation = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(SaveSettingsText);
                _threadBlocker.Load += (sender, ea) =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            ValidateConnection();
                            asyncOperation = new SaveSettingsAsync(_device, settingsFilePath, settingsGroupNames, notes, _dispatcher,
                                OperationComplete);
                        }
                        catch (Exception ex)
                        {
                            SwitchExceptionContext(ex);
                        }
                    }));
                };
                _threadBlocker.ShowDialog();
                if (asyncOperation != null && asyncOperation.Exception != null)
                {
                    throw asyncOperation.Exception;
                }
                if (Exception != null)
                {
                    throw Exception;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            finally
            {
                if (asyncOperation != null)
                {
                    asyncOperation.Dispose();
                }
            }
        }

        /// <summary>
        /// Compares the device with a ToolKit settings file (Xml16 format).
        /// Only GroupSettings that exist in the settings file are compared.
        /// </summary>
        /// <param name="settingsFilePath">The file path of the ToolKit settings file
        /// the <see cref="Device"/> is compared with.</param>
        /// <param name="settingsGroupNames">The names of the SettingsGroups to compare.
        /// 
        /// <para>E.g., PID1, PID2, ...
        /// If null or empty, all <see cref="ToolKit.Design.SettingsGroup"/> elements are
        /// compared.</para>
        /// </param>
        /// <returns>Whether the device parameters match the ToolKit settings file specified</returns>
        public bool DeviceSettingsMatch(string settingsFilePath, string[] settingsGroupNames)
        {
            ValidateDispatcher();
            CompareSettingsAsync asyncCompare = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(CompareSettingsText);
                _threadBlocker.Load += (sender, ea) =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            ValidateConnection();
                            asyncCompare = new CompareSettingsAsync(_device, settingsFilePath, settingsGroupNames, _dispatcher,
                                OperationComplete);
                        }
                        catch (Exception ex)
                        {
                            SwitchExceptionContext(ex);
                        }
                    }));
                };
                _threadBlocker.ShowDialog();
                if (asyncCompare != null && asyncCompare.Exception != null)
                {
                    throw asyncCompare.Exception;
                }
                if (Exception != null)
                {
                    throw Exception;
                }
                // A compare cancelled from the tray has no result to return.
                if (_threadBlocker.DialogResult == DialogResult.Cancel)
                {
                    throw new OperationCanceledException(ErrorStatus);
                }
                // This returns the match result only after the wait has ended without any
                // exception.
                return asyncCompare.SettingsMatch;
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            finally
            {
                if (asyncCompare != null)
                {
                    asyncCompare.Dispose();
                }
            }
        }

        /// <summary>
        /// Loads an application file into the Device and starts the application.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="securityPasswordProvider">The one-time password provider.</param>
        /// <param name="progressListener">optional callback method that will receive 
        /// status information about load progress.</param>
        internal void LoadApplication(string filePath, ISecurityPasswordProvider securityPasswordProvider, Action<Progress> progressListener)
        {
            LoadApplication(() => new LoadApplicationAsync(_network, _session, filePath, securityPasswordProvider, _dispatcher,
                                                           progressListener, OperationComplete));
        }

        /// <summary>
        /// Loads an application file into the Device and starts the application.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="securityDllPath">Path to the SecurityCredentials DLL that is a list of one-time passwords.</param>
        /// <param name="progressListener">optional callback method that will receive 
        /// status information about load progress.</param>
        internal void LoadApplication(string filePath, string securityDllPath, Action<Progress> progressListener)
        {
            LoadApplication(() => new LoadApplicationAsync(_network, _session, filePath, securityDllPath, _dispatcher,
                                                           progressListener, OperationComplete));
        }

        /// <summary>
        /// Loads an application file into the Device and starts the application.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="securityDllPath">Path to the SecurityCredentials DLL that is a list of one-time passwords.</param>
        /// <param name="password">The one-time password.</param>
        /// <param name="progressListener">optional callback method that will receive 
        /// status information about load progress.</param>
        internal void LoadApplication(string filePath, string securityDllPath, string password, Action<Progress> progressListener)
        {
            LoadApplication(() => new LoadApplicationAsync(_network, _session, filePath, securityDllPath, password, _dispatcher,
                                                           progressListener, OperationComplete));
        }

        private void LoadApplication(Func<LoadApplicationAsync> createLoadApplicationAsync)
        {
            ValidateDispatcher();
            LoadApplicationAsync asyncOperation = null;
            Exception = null;
            try
            {
                SetupThreadBlocker();
                SetupNotifyIcon(LoadApplicationText);
                _threadBlocker.Load += (sender, ea) =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            ValidateConnection();
                            asyncOperation = createLoadApplicationAsync();
                        }
                        catch (Exception ex)
                        {
                            SwitchExceptionContext(ex);
                        }
                    }));
                };
                _threadBlocker.ShowDialog();
                if (asyncOperation != null && asyncOperation.Exception != null)
                {
                    throw asyncOperation.Exception;
                }
                if (Exception != null)
                {
                    throw Exception;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            finally
            {
                if (asyncOperation != null)
                {
                    asyncOperation.Dispose();
                }
            }
        }

        /// <summary>
        /// Handed to the reader, writer or async operation as it starts, bound to the blocker that
        /// waits for it: an operation cancelled from the tray that finishes later then does not
        /// end the wait of the next one.
        /// </summary>
        private Action OperationComplete
        {
            get
            {
                Form threadBlocker = _threadBlocker;
                return () =>
                {
                    if (threadBlocker == _threadBlocker)
                    {
                        CompleteOperation();
                    }
                };
            }
        }

        /// <summary>
        /// Called when the operation has finished. Setting DialogResult ends the modal wait in the
        /// public method. The tray then goes back to the connected text and the Close Session menu.
        /// </summary>
        private void CompleteOperation()
        {
            _threadBlocker.DialogResult = DialogResult.OK;
            // The check runs right after the assignment, so it only finds a difference if the form
            // refuses the new result.
            if (_threadBlocker.DialogResult != DialogResult.OK)
            {
                Trace("Threadblocker is still blocking. This is bad. Very bad.");
            }
            _threadBlocker.Close();
            SetNotificationText(ActiveText);
            ResetContextMenu();
        }

        /// <summary>
        /// Cancel only ends the modal wait. The caller then returns the results that are available,
        /// padded with "User cancelled.".
        /// </summary>
        private void ContextMenuClick(object sender, EventArgs e)
        {
            _threadBlocker.DialogResult = DialogResult.Cancel;
            SetNotificationText(ActiveText);
            ResetContextMenu();
        }

        private void ResetContextMenu()
        {
            _notifyIcon.ContextMenu = _closeContextMenu;
        }

        private void SetupNotifyIcon(string message)
        {
            SetNotificationText(DefaultMessage + " - " + message);
            // The single Cancel item is renamed for each operation, for example "&Cancel Reading
            // Values".
            _cancelContextMenu.MenuItems[0].Text = "&Cancel " + message;
            _notifyIcon.ContextMenu = _cancelContextMenu;
        }

        /// <summary>
        /// A new hidden Form is built for every operation. Each operation adds its own Load
        /// handler, and a fresh form keeps those handlers from piling up across calls. It also
        /// starts with DialogResult None, so an earlier result cannot end the next wait at once.
        /// The form is minimized and kept out of the taskbar so it never shows to the user. The
        /// blocker of the operation before, only hidden by its Close, is disposed.
        /// </summary>
        private void SetupThreadBlocker()
        {
            if (_threadBlocker != null)
            {
                _threadBlocker.Dispose();
            }
            _threadBlocker = new Form();
            _threadBlocker.ShowInTaskbar = false;
            _threadBlocker.WindowState = FormWindowState.Minimized;
        }

        private void SwitchExceptionContext(Exception e)
        {
            Exception = e;
            _threadBlocker.DialogResult = DialogResult.Abort;
        }

        /// <summary>
        /// Stores the exception, puts the Close Session menu back, and shows the error in the tray.
        /// The inner exception's message is preferred when there is one.
        /// </summary>
        private void LogException(Exception exception)
        {
            Trace(exception.Message);
            Exception = exception;
            ResetContextMenu();
            string msg = DefaultMessage + " - Error: ";
            if (exception.InnerException != null)
            {
                msg += " " + exception.InnerException.Message;
            }
            else
            {
                msg += " " + exception.Message;
            }
            SetNotificationText(msg);
        }

        /// <summary>
        /// NotifyIcon.Text refuses strings longer than 63 characters. Longer messages therefore
        /// drop everything up to and including the first '-' and the character after it, then are
        /// cut to 63. For "ToolKit Automation - Error: ..." the '-' is at index 19, so the text
        /// starts at index 21. A message without a '-' loses only its first character before the
        /// cut.
        /// </summary>
        private void SetNotificationText(string message)
        {
            // The notify icon text should not exceed 64 characters.
            int index = 0;
            int remaining = message.Length;
            if (message.Length > MaxNotifyIconTextLength)
            {
                index = message.IndexOf('-') + 2;
                remaining -= index;
            }
            _notifyIcon.Text = message.Substring(index, Math.Min(remaining, MaxNotifyIconTextLength));
        }

        /// <summary>
        /// After Dispose the dispatcher is null, so every public call made after that throws
        /// ObjectDisposedException carrying the device id.
        /// </summary>
        private void ValidateDispatcher()
        {
            if (_dispatcher == null)
            {
                throw new ObjectDisposedException(GetType().FullName + "; " + _deviceId);
            }
        }

        /// <summary>
        /// DialogResult is set to Abort before throwing so the modal wait ends even if the caller
        /// of this method swallows the exception.
        /// </summary>
        private void ValidateConnection()
        {
            if (!_session.IsConnected)
            {
                _threadBlocker.DialogResult = DialogResult.Abort;
                throw new InvalidOperationException("Session is not connected.");
            }
        }

        private void ConnectFailed(Exception exception)
        {
            Abort(exception);
        }

        /// <summary>
        /// Invoked by the DeviceBuilder once it is connected. The session must be set before
        /// ActiveText is used, and setting DialogResult OK is what lets the constructor return.
        /// </summary>
        private void DeviceBuilt(INetwork network, ISession session, IParameterDocument parameterDocument)
        {
            _session = session;
            // Subscribing here lets a lost connection abort the session. ConnectionAborted
            // unsubscribes before aborting so the handler does not keep the session alive.
            _session.Aborted += ConnectionAborted;
            _device = network.GetDevice(session);
            Trace(ConnectedText);
            _threadBlocker.DialogResult = DialogResult.OK;
            SetNotificationText(ActiveText);
        }

        /// <summary>
        /// Turns a dropped connection into an Abort, which disposes this session. Any wait still
        /// pending then ends with "Connection to device was lost".
        /// </summary>
        private void ConnectionAborted(ISession session)
        {
            StopListeningTo(session);
            Abort(new InvalidOperationException("Connection to device was lost"));
        }

        private void SelectDevice(ISession session)
        {
        }

        private void StopListeningTo(ISession session)
        {
            session.Aborted -= ConnectionAborted;
        }

        /// <summary>
        /// The order matters. LogException stores the exception that callers rethrow, Dispose
        /// releases the device and tray icon, and DialogResult Abort then ends any modal wait still
        /// pending.
        /// </summary>
        private void Abort(Exception exception)
        {
            LogException(exception);
            Dispose();
            _threadBlocker.DialogResult = DialogResult.Abort;
        }

        private void Trace(string msg)
        {
            System.Diagnostics.Trace.WriteLine(msg, GetType().FullName);
        }
    }
}
