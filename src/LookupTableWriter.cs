using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Automation
{
    /// <summary>
    /// Takes a set of local parameters with data in memory and writes the values to a remote device.
    /// There is a set of values for each parameter.
    /// </summary>
    internal class LookupTableWriter : ValueWriter
    {
        /// <summary>
        /// Constructor for the Lookup Table Write class.  This class takes a set of local parameters with data in 
        /// memory and writes the values to a remote device.
        /// </summary>
        /// <param name="parameterNames">Parameters to write from local memory.</param>
        /// <param name="values">The values to write to the remote parameters.</param>
        /// <param name="parameterDocument">References a device and their parameter values.</param>
        /// <param name="valuesWritten">Event to call when values are written to a device.</param>
        /// <param name="cultureInfo">The culture info for the parameters to be written.</param>
        /// <param name="applicationProtocolFactory">Accesses the session and remote device.</param>
        internal LookupTableWriter(string[] parameterNames, IList values, IParameterDocument parameterDocument,
            Action valuesWritten, CultureInfo cultureInfo, IApplicationProtocolFactory applicationProtocolFactory)
                : base(parameterNames, values, parameterDocument, valuesWritten,
            AddParameters, cultureInfo, applicationProtocolFactory)
        {
        }

        /// <summary>
        /// values must run in parallel with parameterNames: entry i is the LookupTableValue for
        /// name i.
        /// </summary>
        private static void AddParameters(string[] parameterNames, IList values,
            Dictionary<ParameterName, object> parameters, IParameterDocument parameterDocument, 
            CultureInfo cultureInfo, ValueStore valueStore, IDictionary<string, string> errorMsgs)
        {
            // Add one setting for the value of each parameter.
            var index = 0;
            foreach (var param in parameterNames)
            {
                var parameter = parameterDocument.GetTableParameter(new ParameterName(param));
                if (!IsValidParameter(parameter, param, errorMsgs))
                {
                    // The index is still advanced for a skipped name so that the following names
                    // stay paired with their own values.
                    index++;
                    continue;
                }

                // Every cell is turned into text in cultureInfo so the store can parse it using
                // cultureInfo. A value that is not a LookupTableValue throws NullReferenceException.
                var valueArray = new TextValue(((values[index] as LookupTableValue).OutputArray)
                    .Select(data => Convert.ToString(data, cultureInfo)).ToArray(), cultureInfo);

                var indexList = new List<TextValue>();

                // Each index dimension becomes a TextValue of its own, in the same order as the
                // dimensions.
                foreach (var list in (values[index] as LookupTableValue).IndexArray)
                {
                    var indexArray = new TextValue(list.Select(data => Convert.ToString(data, cultureInfo)).ToArray(), cultureInfo);
                    indexList.Add(indexArray);
                }

                AddParameter(parameter, parameterDocument, valueArray, indexList.ToArray(), 
                    parameters, valueStore, errorMsgs);
                index++;
            }
        }

        private static bool IsValidParameter(LookupTableParameter parameter, string paramName,
            IDictionary<string, string> errorMsgs)
        {
            if (parameter == null)
            {
                errorMsgs.Add(paramName, "Parameter cannot be found or is not a supported type.");
                return false;
            }
            return true;
        }

        private static void AddParameter(LookupTableParameter parameter, 
            IParameterDocument parameterDocument, TextValue value, TextValue[] indexValues, 
            IDictionary<ParameterName, object> parameters, ValueStore valueStore, IDictionary<string, string> 
            errorMsgs)
        {
            // The parameter is added first and taken out again if its setting is rejected, so only
            // parameters with stored values stay in the dictionary.
            parameters.Add(parameter.Name, parameter);
            
            if (!AddSetting(parameter.Descriptor, value, indexValues, valueStore, errorMsgs))
            {
                RemoveParameter(parameter, parameterDocument, parameters);
            }
        }

        /// <summary>
        /// Adds a lookup table parameter's values for the output and index array to the value store going to the 
        /// remote device.
        /// </summary>
        /// <param name="descriptor">Descriptor for the lookup table parameter to be written.</param>
        /// <param name="outputValue">A string array representing a Lookup Table output array.</param>
        /// <param name="indexValues">A 2D array representing a Lookup Table index array.</param>
        /// <param name="valueStore">The object representing the data to be written to the device.</param>
        /// <param name="errorMsgs">Dictionary containing a string and a corresponding error message.</param>
        /// <returns>A bool specifying whether or not the setting was successfully added or not.</returns>
        private static bool AddSetting(LookupTableDescriptor descriptor, TextValue outputValue, 
            IList<TextValue> indexValues, ValueStore valueStore, IDictionary<string, string> errorMsgs)
        {
            // Any failure in the store, such as a parse error, becomes an entry in errorMsgs under
            // the escaped name instead of an exception.
            try
            {
                valueStore.AddSetting(descriptor, outputValue, indexValues);
            }
            catch (Exception exception)
            {
                errorMsgs.Add(descriptor.Name.EscapedName, exception.Message);
                return false;
            }

            return true;
        }

        private static void RemoveParameter(LookupTableParameter parameter, IParameterDocument parameterDocument, 
            IDictionary<ParameterName, object> parameters)

        {
            parameters.Remove(parameter.Name);            
        }

        /// <summary>
        /// Lookup tables are never treated as derived from another parameter.
        /// </summary>
        protected override bool IsBaseParameter(IParameter param, out IParameter derivedParameter, 
            IDictionary<ParameterName, object> parameters)
        {
            derivedParameter = param;
            return false;            
        }

        protected override DeviceSettings GetDeviceSettings(IDictionary parameters, 
            IParameterDocument parameterDocument, IApplicationProtocolFactory applicationProtocolFactory)
        {
            // One empty dictionary is shared by all the other parameter kinds, so only lookup
            // tables are written.
            var cascadeParams = new Dictionary<ParameterName, object>();
            return new DeviceSettings(parameterDocument, 
                cascadeParams, cascadeParams, parameters, cascadeParams, 
                cascadeParams, parameterDocument.SidDocument,
                new SettingsSaver(new System.Collections.ArrayList(),new System.Collections.ArrayList(),
                    parameters.Values, new System.Collections.ArrayList(), new System.Collections.ArrayList(), 
                    parameterDocument.Session, applicationProtocolFactory));
        }
    }
}
