/*
 * Base for writing a set of parameters to a connected device in one asynchronous pass. The
 * constructor checks that names and values pair up and lets a subclass delegate parse them into a
 * parameter map and a private value store. It wraps both in device settings and starts a chain in
 * which each finished write triggers the next through ValueWritten. Each write result is kept per
 * name, and the pass ends when no settings remain or the session starts reconnecting, after which
 * valuesWritten runs. ErrorMessages then lists one message per requested name, in request order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Settings;

namespace Obtanix.Automation
{
    internal abstract class ValueWriter
    {
        /// <summary>
        /// Key of the connection-lost message, which ErrorMessages uses for every name without its
        /// own entry.
        /// </summary>
        internal const string UnknownParameterNameFlag = "Unknown";

        private readonly DeviceSettings _deviceSettings;
        private readonly ValueStore _valueStore = new ValueStore();
        private readonly Dictionary<ParameterName, object> _parameters = new Dictionary<ParameterName, object>();
        private readonly ISession _session;
        private readonly string[] _parameterNames;
        private readonly Action _valuesWritten;
        private readonly IDictionary<string, string> _writeErrorMsgs = new Dictionary<string, string>();

        internal delegate void AddParametersDelegate(string[] parameterNames, IList values, Dictionary<ParameterName, object> parameters, IParameterDocument parameterDocument, CultureInfo cultureInfo, ValueStore valueStore, IDictionary<string, string> errorMsgs);

        /// <exception cref="ArgumentException">Thrown when the number of values differs from the number of parameter names.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when not connected to a device.</exception>
        internal ValueWriter(string[] parameterNames, IList values, IParameterDocument parameterDocument, Action valuesWritten, AddParametersDelegate addParameters, CultureInfo cultureInfo, IApplicationProtocolFactory applicationProtocolFactory)
        {
            // Checked before any parsing, so a mismatch leaves nothing added.
            if (parameterNames.Length != values.Count)
                throw new ArgumentException("Not as many values as parameters specified.");

            this._parameterNames = parameterNames;
            this._session = parameterDocument.Session;
            this._valuesWritten = valuesWritten;

            addParameters(parameterNames, values, _parameters, parameterDocument, cultureInfo, _valueStore, _writeErrorMsgs);

            // When nothing is writable, completion is signalled at once and no write pass starts.
            if (_parameters.Count == 0)
            {
                // This runs inside the constructor, before the caller holds the writer, and
                // ErrorMessages still lists each name's parse error afterwards.
                _valuesWritten();
                return;
            }

            _deviceSettings = GetDeviceSettings(_parameters, parameterDocument, applicationProtocolFactory);
            _deviceSettings.ExpectSaveValuesAfterSettingsLoad = false;
            // Points the device settings at the store that addParameters filled.
            _deviceSettings.File = this._valueStore;

            // The connection is checked only after parsing, so bad input is reported through
            // errors even while offline.
            if (!_session.IsConnected)
                throw new InvalidOperationException("Device is not connected.");            
            _session.Reconnecting += Reconnecting;
            _deviceSettings.WriteNextSetting(ValueWritten);
        }

        internal ICollection<string> ErrorMessages
        {
            get
            {
                List<string> list = new List<string>();

                // Lookup uses the names as passed, while write results and AddSetting errors are
                // keyed by escaped name. For names A and B, where A failed and the link dropped
                // before B was written, the list is A's failure then "Connection Lost"; a
                // successful write gives an empty string.
                foreach (string name in _parameterNames)
                {
                    if (_writeErrorMsgs.ContainsKey(name))
                    {
                        list.Add(_writeErrorMsgs[name]);
                    }
                    else 
                    {
                        if (_writeErrorMsgs.ContainsKey(UnknownParameterNameFlag))                        
                            list.Add(_writeErrorMsgs[UnknownParameterNameFlag]);                        
                        else
                            list.Add(string.Empty);
                    }
                }
                return list;
            }
        }

        protected abstract DeviceSettings GetDeviceSettings(System.Collections.IDictionary parameters, IParameterDocument parameterDocument, IApplicationProtocolFactory applicationProtocolFactory);

        protected abstract bool IsBaseParameter(IParameter param, out IParameter derivedParameter, IDictionary<ParameterName, object> parameters);

        protected static bool AddSetting(ParameterDescriptor descriptor, TextValue value, ValueStore valueStore, IDictionary<string, string> errorMsgs)
        {
            try
            {
                // The descriptor's conversion and the parse both run inside the try, so an
                // exception from either becomes the parameter's message, and false lets the caller
                // undo the parameter.
                object settingDescriptor = descriptor.ToSettingDescriptor;
                valueStore.AddSetting(descriptor, value);
            }
            catch (Exception e)
            {
                errorMsgs.Add(descriptor.Name.EscapedName, e.Message);
                return false;
            }
            return true;
        }

        private void ValueWritten(WriteSettingResult result, ParameterName parameterName)
        {
            string errorMsg = string.Empty;
            string name = parameterName.EscapedName;

            if (result == WriteSettingResult.Failure)
            {
                errorMsg = "Failure writing " + parameterName.DisplayName;

                IParameter param = (IParameter)_parameters[parameterName];
                IParameter derivedParameter;

                // A failed parameter that was not requested by name but is the base of a requested
                // derived one is reported under the derived name: a failed base RawSpeed behind a
                // requested Speed records its failure under Speed.
                if (param != null && Array.IndexOf(_parameterNames, name) < 0 && IsBaseParameter(param, out derivedParameter, _parameters))
                {
                    name = derivedParameter.Name.EscapedName;
                }
            }

            // An earlier empty result may be overwritten by a failure. An earlier failure for the
            // same name is kept.
            if (!_writeErrorMsgs.ContainsKey(name) || _writeErrorMsgs[name] == string.Empty)
                _writeErrorMsgs[name] = errorMsg;

            // False means nothing is left to write, which ends the pass.
            if (_deviceSettings.WriteNextSetting(ValueWritten) == false)            
                SignalValuesWritten(_session);            
        }

        private void Reconnecting(ISession session)
        {
            // Only the first loss is recorded, since SignalValuesWritten detaches this handler.
            _writeErrorMsgs.Add(UnknownParameterNameFlag, "Connection Lost");
            SignalValuesWritten(session);
        }

        private void SignalValuesWritten(ISession session)
        {
            session.Reconnecting -= Reconnecting;
            _valuesWritten();
        }
    }
}
