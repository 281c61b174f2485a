/*
 * Base for reading a set of parameters from a connected device in one asynchronous pass. The
 * constructor lets a subclass delegate fill the parameter map and builds a settings saver over it
 * that records into a private value store. It then starts a chain in which each completed read
 * triggers the next through ValueRead. The pass ends when the saver has no more settings or the
 * session starts reconnecting. Either way the valuesRead callback runs and the reconnect handler
 * is detached, and Values then asks the subclass to pull results from the store by the requested
 * names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Settings;

namespace Obtanix.Automation
{
    internal abstract class ValueReader
    {
        /// <summary>
        /// Error key for a connection loss, which belongs to no single parameter.
        /// </summary>
        private const string UnknownParameterNameFlag = "Unknown";

        private readonly SettingsSaver _valueSaver;
        private readonly ValueStore _valueStore = new ValueStore();
        private readonly Dictionary<ParameterName, object> _parameters = new Dictionary<ParameterName, object>();
        private readonly ISession _session;
        private readonly Action _valuesRead;
        private readonly int _requestedCount;
        private readonly string[] _parameterNames;
        private readonly IDictionary<string, string> _errorMsgs = new Dictionary<string, string>();

        internal delegate void AddParameterDelegate(string parameterName, Dictionary<ParameterName, object> parameters, IParameterDocument parameterDocument, IDictionary<string, string> errorMsgs);

        /// <exception cref="ArgumentException">Thrown when a parameter has an null or empty name.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when not connected to a device.</exception>
        internal ValueReader(string[] parameterNames, IParameterDocument parameterDocument, Action valuesRead, AddParameterDelegate addParameter, IApplicationProtocolFactory applicationProtocolFactory)
        {            
            this._session = parameterDocument.Session;
            this._valuesRead = valuesRead;
           
            _requestedCount = parameterNames.Length;
            this._parameterNames = parameterNames;
            
            foreach (string name in parameterNames)
            {
                // A null or empty name throws here, after earlier names were already passed to
                // addParameter.
                if (string.IsNullOrEmpty(name)) throw new ArgumentException("One or more parameter names are null.");
                addParameter(name, _parameters, parameterDocument, _errorMsgs);
            }

            // When nothing is readable, completion is signalled at once and no read chain starts.
            if (_parameters.Count == 0)
            {
                // The callback runs before the constructor returns, so the caller does not yet
                // hold this reader when it fires.
                _valuesRead();
                return;
            }

            _valueSaver = GetSettingsSaver(_parameters, parameterDocument, applicationProtocolFactory);
            _valueSaver.File = this._valueStore;

            if (!_session.IsConnected)
                throw new InvalidOperationException("Device is not connected.");
            // The handler is attached before the first read, so a reconnect at any point ends the
            // pass.
            _session.Reconnecting += Reconnecting;
            _valueSaver.SaveNextSetting(ValueRead);            
        }

        protected abstract SettingsSaver GetSettingsSaver(IDictionary parameters, IParameterDocument parameterDocument, IApplicationProtocolFactory applicationProtocolFactory);

        protected abstract ICollection GetValues(ValueStore valueStore, string[] parameterNames, IDictionary<string, string> errorMsgs);
        
        protected abstract void AddSetting(ValueStore valueStore, IDictionary parameters, ParameterName paramName);

        public ICollection Values
        {
            get
            {
                return GetValues(_valueStore, _parameterNames, _errorMsgs);            
            }
        }

        public int RequestedCount
        {
            get
            {
                // Counts the names as passed, including unknown ones and repeats: three names with
                // one missing still give 3.
                return _requestedCount;
            }
        }

        private void ValueRead(bool successful, ParameterName name)
        {
            // A failed read hands the name to the subclass, which adds that setting to the store
            // on its own.
            if (!successful)
                AddSetting(_valueStore, _parameters, name);

            // False means no reads remain; otherwise the saver calls ValueRead again when the next
            // read finishes.
            if (_valueSaver.SaveNextSetting(ValueRead) == false)            
                SignalValuesRead(_session);            
        }

        private void Reconnecting(ISession session)
        {
            // Only the first loss is recorded, because SignalValuesRead detaches this handler.
            _errorMsgs.Add(UnknownParameterNameFlag, "Connection Lost");
            SignalValuesRead(session);
        }

        private void SignalValuesRead(ISession session)
        {
            session.Reconnecting -= Reconnecting;
            _valuesRead();
        }
    }
}
