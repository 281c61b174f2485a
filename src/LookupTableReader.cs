using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Automation
{
    /// <summary>
    /// Reads a set of Lookup Tables from a remote device and stores the values locally within memory.
    /// There is a set of store values for each parameter.
    /// </summary>
    internal class LookupTableReader : ValueReader
    {
        #region Constructors

        /// <summary>
        /// Constructor for the Lookup Table Read class.  This class reads a set of lookup table from a remote
        /// device and stores the values to local memory.
        /// </summary>
        /// <param name="parameterNames">Parameters to read and their corresponding set of 
        /// values are stored in local memory.</param>
        /// <param name="parameterDocument">References a device and their parameter values.</param>
        /// <param name="valuesRead">Event to call when values are read from a device.</param>
        /// <param name="applicationProtocolFactory">Accesses the session and remote device.</param>
        internal LookupTableReader(string[] parameterNames, 
            IParameterDocument parameterDocument, Action valuesRead, IApplicationProtocolFactory applicationProtocolFactory)
            : base(parameterNames, parameterDocument, valuesRead,
            AddParameter, applicationProtocolFactory)
        {
        }

        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// A name that does not resolve to a lookup table parameter is recorded in errorMsgs and
        /// skipped. A duplicate name throws on Add.
        /// </summary>
        private static void AddParameter(string parameterName, Dictionary<ParameterName, object> parameters, 
            IParameterDocument parameterDocument, IDictionary<string, string> errorMsgs)
        {
            var parameter = parameterDocument.GetTableParameter(new ParameterName(parameterName));
            if (parameter == null)
            {
                errorMsgs.Add(parameterName, "Lookup table parameter cannot be found or is not a supported type.");
                return;
            }

            parameters.Add(parameter.Name, parameter);
        }

        #endregion Private Methods

        /// <summary>
        /// Creates the settings saver for the lookup table parameters.
        /// </summary>
        protected override SettingsSaver GetSettingsSaver(System.Collections.IDictionary parameters, 
            IParameterDocument parameterDocument, IApplicationProtocolFactory applicationProtocolFactory)
        {
            // Only the third collection is filled, so the lookup tables go into the table slot of
            // SettingsSaver.
            return new SettingsSaver(new ArrayList(), new ArrayList(), parameters.Values, new ArrayList(), new ArrayList(), 
                parameterDocument.Session, applicationProtocolFactory);
        }

        /// <summary>
        /// Returns the current value on the remote device as a collection.
        /// </summary>
        protected override System.Collections.ICollection GetValues(ValueStore valueStore, string[] parameterNames,
            IDictionary<string, string> errorMsgs)
        {
            // Yields null if the store's result is not an ICollection.
            return valueStore.GetLookupTableValues(parameterNames, errorMsgs) as System.Collections.ICollection;
        }

        /// <summary>
        /// Adds the lookup table parameter's setting to the Value Store.
        /// </summary>
        protected override void AddSetting(ValueStore valueStore, System.Collections.IDictionary parameters,
            ParameterName paramName)
        {
            // Assumes every entry is a LookupTableParameter, as AddParameter guarantees.
            valueStore.AddSetting(((LookupTableParameter)parameters[paramName]).Descriptor);
        }        
    }

    /// <summary>
    /// Represents a Lookup Table value.
    /// </summary>
    public class LookupTableValue : IValue
    {
        private readonly DateTime _timeStamp;

        private readonly string _errorMessage;

        private readonly IConvertible[][] _indexArray;

        private readonly IConvertible[] _outputArray;

        public LookupTableValue(DateTime timeStamp, string errorMessage, IConvertible[][] indexArray, 
            IConvertible[] outputArray)
        {
            _timeStamp = timeStamp;
            _errorMessage = errorMessage;
            _indexArray = indexArray;
            _outputArray = outputArray;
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
        /// Represents the index array of a Lookup Table as pulled from a remote device.
        /// </summary>
        public IConvertible[][] IndexArray
        {
            get { return _indexArray; }
        }

        /// <summary>
        /// Represents the output array of a Lookup Table as pulled from a remote device.
        /// </summary>
        public IConvertible[] OutputArray
        {
            get { return _outputArray; }
        }

        /// <summary>
        /// Gets a comma-separated list of the values as strings.
        /// </summary>
        public override string ToString()
        {
            // A null index array returns an empty string without the outputs being looked at.
            if (_indexArray == null)
            {
                return string.Empty;
            }

            var stringBuilder = new System.Text.StringBuilder();

            // All index values are written first and the outputs after them, in one flat list.
            // Example: index {{1,2}} and output {5,6} give "1, 2, 5, 6".
            foreach(var indexes in _indexArray)
            {
                if (indexes == null)
                {
                   stringBuilder.Append(", ");
                }
                else
                {
                    foreach(var index in indexes)
                    {
                        if (index == null)
                        {
                            stringBuilder.Append(", ");
                        }
                        else
                        {
                            stringBuilder.Append(index.ToString() + ", ");
                        }
                    }
                }
            }

            // Throws NullReferenceException if the output array is null while the index array is
            // not.
            foreach (var output in _outputArray)
            {
                if (output == null)
                {
                    stringBuilder.Append(", ");
                }
                else
                {
                    stringBuilder.Append(output.ToString() + ", ");
                }
            }

            if (stringBuilder.Length == 0)
            {
                return string.Empty;
            }

            // Removes the trailing ", ".
            return stringBuilder.ToString(0, stringBuilder.Length - 2);
        }
    }
}
