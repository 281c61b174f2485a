using System;
using System.Collections.Generic;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Automation
{
    /// <summary>
    /// Reads a set of parameters from remote device, and stores the values to memory local to these classes as 
    /// an ArrayValue.
    /// </summary>
    internal class ArrayReader : ValueReader
    {
        #region Constructors

        internal ArrayReader(string[] parameterNames, 
            IParameterDocument parameterDocument, Action valuesRead, IApplicationProtocolFactory applicationProtocolFactory)
            : base(parameterNames, parameterDocument, valuesRead,
            AddParameter, applicationProtocolFactory)
        {
        }

        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// A name that does not resolve to an array parameter is recorded in errorMsgs and skipped.
        /// A name given twice throws at errorMsgs.Add or parameters.Add.
        /// </summary>
        private static void AddParameter(string parameterName, Dictionary<ParameterName, object> parameters, 
            IParameterDocument parameterDocument, IDictionary<string, string> errorMsgs)
        {
            var parameter = parameterDocument.GetArrayParameter(new ParameterName(parameterName));
            if (parameter == null)
            {
                errorMsgs.Add(parameterName, "Array parameter cannot be found or is not a supported type.");
                return;
            }

            parameters.Add(parameter.Name, parameter);
        }

        #endregion Private Methods

        /// <summary>
        /// Creates the settings saver for the array parameters.
        /// </summary>
        protected override SettingsSaver GetSettingsSaver(System.Collections.IDictionary parameters, 
            IParameterDocument parameterDocument, IApplicationProtocolFactory applicationProtocolFactory)
        {
            // Only the second collection is filled; the order of the arguments decides which kind
            // of parameter each collection holds.
            return new SettingsSaver(new System.Collections.ArrayList(), parameters.Values, new System.Collections.ArrayList(),
                new System.Collections.ArrayList(), new System.Collections.ArrayList(), 
                parameterDocument.Session, applicationProtocolFactory);
        }

        protected override System.Collections.ICollection GetValues(ValueStore valueStore, string[] parameterNames,
            IDictionary<string, string> errorMsgs)
        {
            // The 'as' cast yields null if the store returns something that is not an ICollection.
            return valueStore.GetArrayValues(parameterNames, errorMsgs) as System.Collections.ICollection;
        }

        protected override void AddSetting(ValueStore valueStore, System.Collections.IDictionary parameters,
            ParameterName paramName)
        {
            // Assumes every entry in parameters is an IArrayParameter, as AddParameter guarantees.
            valueStore.AddSetting(((IArrayParameter)parameters[paramName]).Descriptor);
        }        
    }

    /// <summary>
    /// Represents a general Array value.
    /// </summary>
    public class ArrayValue : IValue
    {
        private readonly DateTime _timeStamp;

        private readonly string _errorMessage;

        private readonly IConvertible[] _values;

        public ArrayValue(DateTime timeStamp, string errorMessage, IConvertible[] values)
        {
            _timeStamp = timeStamp;
            _errorMessage = errorMessage;
            _values = values;
        }

        /// <summary>
        /// Time-stamp when this value was read or written for the parameter.
        /// </summary>
        public DateTime TimeStamp
        {
            get { return _timeStamp; }
        }

        /// <summary>
        /// If the last read or written operation failed, this property contains
        /// a human readable description of what went wrong.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        /// <summary>
        /// Gets the raw data present in this Array. 
        /// </summary>
        public IConvertible[] Data
        {
            // Returns the stored array itself, not a copy, so changes made through it show in this
            // value.
            get { return _values; }
        }

        /// <summary>
        /// Gets a comma-separated list of the values as strings.
        /// </summary>
        public override string ToString()
        {
            // A null array and an empty array both give an empty string.
            if (_values == null)
            {
                return string.Empty;
            }

            var stringBuilder = new System.Text.StringBuilder();

            foreach (var vals in _values)
            {
                if (vals == null)
                {
                    // Null elements keep their position as an empty field. Example: {1, null, 3}
                    // gives "1, , 3".
                    stringBuilder.Append(", ");
                }
                else
                {
                    stringBuilder.Append(vals.ToString() + ", ");
                }
            }

            if (stringBuilder.Length == 0)
            {
                return string.Empty;
            }

            // Cuts off the trailing ", " left after the last item.
            return stringBuilder.ToString(0, stringBuilder.Length - 2);
        }
    }
}
