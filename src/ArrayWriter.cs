/*
 * Writes a list of array values to a connected device by name. The ValueWriter constructor calls
 * AddParameters, which looks up each name as an array parameter. It rejects missing or read-only
 * parameters with a message and adds each remaining one, with its string array, to the shared
 * value store. GetDeviceSettings then wraps the collected parameters for the write pass. Array
 * parameters have no base parameters, so a failed write is always reported under its own name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Settings;

namespace Obtanix.Automation
{
    internal class ArrayWriter : ValueWriter
    {
        /// <summary>
        /// AddParameters goes to the base constructor, so every lookup and parse runs during
        /// construction, before any write starts.
        /// </summary>
        internal ArrayWriter(string[] parameterNames, IList values, IParameterDocument parameterDocument, System.Action valuesWritten, CultureInfo cultureInfo, IApplicationProtocolFactory applicationProtocolFactory)
            : base(parameterNames, values, parameterDocument, valuesWritten, AddParameters, cultureInfo, applicationProtocolFactory)
        {
        }

        private static void AddParameters(string[] parameterNames, 
                                            IList values, 
                                            Dictionary<ParameterName, object> parameters, 
                                            IParameterDocument parameterDocument, 
                                            CultureInfo cultureInfo, 
                                            ValueStore valueStore, 
                                            IDictionary<string, string> errorMsgs)
        {
            // Get each parameter's descriptor and corresponding setting value.
            int valueIndex = 0;            

            foreach (string name in parameterNames)
            {                
                IArrayParameter parameter = parameterDocument.GetArrayParameter(new ParameterName(name));

                if (!IsValidParameter(parameter, name, errorMsgs))
                {
                    // The index moves even for a skipped name, so values stay paired with names by
                    // position: for names A, B, C with B missing, A takes values[0] and C takes
                    // values[2].
                    valueIndex++;
                    continue;
                }

                // Each value must be a string array; any other element type fails this cast with
                // an InvalidCastException.
                string[] value = (string[])values[valueIndex];

                // The whole array becomes one text value in the caller's culture, and it is parsed
                // when the setting is added.
                AddParameter(parameter, parameterDocument, new TextValue(value, cultureInfo), parameters, valueStore, errorMsgs);
                valueIndex++;
            }
        }

        private static bool IsValidParameter(IArrayParameter parameter, string paramName, IDictionary<string, string> errorMsgs)
        {
            if (parameter == null)
            {
                errorMsgs.Add(paramName, "Parameter cannot be found or is not a supported type.");
                return false;
            }
            if (parameter.Descriptor.IsReadOnly)
            {
                errorMsgs.Add(paramName, "Parameter is read-only.");
                return false;
            }

            return true;
        }

        private static void AddParameter(IArrayParameter parameter, IParameterDocument parameterDocument, TextValue value, IDictionary<ParameterName, object> parameters, ValueStore valueStore, IDictionary<string, string> errorMsgs)
        {
            // The parameter is entered before its setting is tried and is taken out again if
            // parsing fails, so only parsed parameters reach the write pass.
            parameters.Add(parameter.Name, parameter);

            if (!AddSetting(parameter.Descriptor, value, valueStore, errorMsgs))
                RemoveParameter(parameter, parameterDocument, parameters);
        }

        private static void RemoveParameter(IArrayParameter parameter, IParameterDocument parameterDocument, IDictionary<ParameterName, object> parameters)
        {         
            parameters.Remove(parameter.Name);
        }

        protected override bool IsBaseParameter(IParameter param, out IParameter derivedParameter, IDictionary<ParameterName, object> parameters)
        {
            // Always false, so ValueWritten keeps a failure under the failed parameter's own name
            // and does not use the out value.
            derivedParameter = param;
            return false;
        }

        protected override DeviceSettings GetDeviceSettings(IDictionary parameters, IParameterDocument parameterDocument, IApplicationProtocolFactory applicationProtocolFactory)
        {
            Dictionary<ParameterName, object> nulldict = new Dictionary<ParameterName, object>(); // Maps not used for array write.
            // The collected parameters go in the third argument, and the saver receives the same
            // parameter objects with empty lists for the rest.
            return new DeviceSettings(parameterDocument, nulldict, parameters,
                                      nulldict, nulldict, nulldict, parameterDocument.SidDocument,
                                      new SettingsSaver(parameters.Values, new ArrayList(), new ArrayList(), new ArrayList(), new ArrayList(),
                                            parameterDocument.Session, applicationProtocolFactory));
        }
    }
}
