/*
 * Writes single-valued parameters to a connected device, from values paired with names by
 * position. AddParameters runs from the ValueWriter constructor. It converts each value to text in
 * the given culture, rejects missing, read-only and bit-field parameters, and stores each parsed
 * value. For a derived parameter with an expression, the base parameter is also added, with a
 * value computed back through that expression. A failed parse undoes the parameter and any base it
 * added, and IsBaseParameter lets a failed base write be reported under the derived name the
 * caller asked for.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Settings;
using CultureInfo = System.Globalization.CultureInfo;

namespace Obtanix.Automation
{
    internal class BasicWriter : ValueWriter
    {
        internal BasicWriter(string[] parameterNames, IList values, IParameterDocument parameterDocument, Action valuesWritten, CultureInfo cultureInfo, IApplicationProtocolFactory applicationProtocolFactory)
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
                IBasicParameter parameter = parameterDocument.Parameter(new ParameterName(name));

                if (!IsValidParameter(parameter, name, errorMsgs))
                {
                    // The index moves even for a skipped name so later values stay matched: with
                    // names A, B, C and B read-only, C still takes values[2].
                    valueIndex++;
                    continue;
                }

                // Convert.ToString follows the culture's format, so 1.5 under a culture with a
                // comma decimal separator becomes "1,5".
                object value = values[valueIndex];
                
                // The value is converted to text in the culture passed in, which then decides how
                // that text is parsed.
                AddParameter(parameter, parameterDocument, new TextValue(Convert.ToString(value, cultureInfo), cultureInfo), parameters, valueStore, errorMsgs);
                valueIndex++;
            }
        }

        private static bool IsValidParameter(IBasicParameter parameter, string paramName, IDictionary<string, string> errorMsgs)
        {
            if (parameter == null)
            {
                // Messages are keyed by the name as passed, and Add throws if that name already
                // has a message, such as the same unknown name listed twice.
                errorMsgs.Add(paramName, "Parameter cannot be found or is not a supported type.");
                return false;
            }
            if (parameter.Descriptor.IsReadOnly)
            {
                errorMsgs.Add(paramName, "Parameter is read-only.");
                return false;
            }
            // Any bit-field data type is rejected here, before a base is ever looked up.
            if (IsCompositeDatatype(parameter.Descriptor.DataTypeDescriptor))
            {
                errorMsgs.Add(paramName, "Writing composite datatypes not supported.");
                return false;
            }

            return true;
        }

        private static bool IsCompositeDatatype(IDataTypeDescriptor datatypeDesc)
        {
            return datatypeDesc is IBitFieldDataTypeDescriptor;    
        }

        private static void AddParameter(IBasicParameter parameter, IParameterDocument parameterDocument, TextValue value, IDictionary<ParameterName, object> parameters, ValueStore valueStore, IDictionary<string, string> errorMsgs)
        {
            // The base is added first, so when the derived setting fails the base can be undone as
            // well, unless an earlier name had added it.
            bool baseAdded = parameter.IsDerived && AddBaseParameter(parameterDocument, parameter.Descriptor, value, parameters, valueStore);

            // A base added for an earlier derived parameter keeps the value computed for it.
            parameters[parameter.Name] = parameter;

            if (!AddSetting(parameter.Descriptor, value, valueStore, errorMsgs))
                RemoveParameter(parameter, baseAdded, parameterDocument, parameters, valueStore);
        }

        private static bool AddBaseParameter(IParameterDocument paramDoc, ParameterDescriptor derivedParamDesc, TextValue derivedValue, IDictionary<ParameterName, object> parameters, ValueStore valueStore)
        {
            ExpressionDescriptor expressionDesc = derivedParamDesc.ExpressionDescriptor;

            // Without an expression no base can be computed, and false tells the caller there is
            // no base to undo.
            if (expressionDesc == null)
                return false;
            
            ParameterName baseParamName = expressionDesc.ParameterName;

            // False when the base is already in the map, so the first derived parameter to add a
            // base owns it, and only that one may remove it.
            if (baseParamName == null || parameters.ContainsKey(baseParamName))
                return false;

            IBasicParameter baseParam = paramDoc.Parameter(baseParamName);
            parameters.Add(baseParamName, baseParam);
            // The derived text is run backwards through the expression, with the invariant culture
            // and the base's data type, and the result is stored as the base's own setting.
            TextValue baseValue = expressionDesc.InverseEvaluate(derivedValue, CultureInfo.InvariantCulture, baseParam.Descriptor.DataTypeDescriptor);
            valueStore.AddSetting(baseParam.Descriptor, baseValue);
            return true;
        }

        private static void RemoveParameter(IBasicParameter parameter, bool baseAdded, IParameterDocument parameterDocument, IDictionary<ParameterName, object> parameters, ValueStore valueStore)
        {
            // The base is undone only when this parameter added it, so a base shared with an
            // earlier derived parameter survives.
            if (baseAdded)
                RemoveBaseParameter(parameterDocument, parameter.Descriptor, parameters, valueStore);

            parameters.Remove(parameter.Name);
        }

        /// <summary>
        /// Undoes the base that was added for this derived parameter.
        /// </summary>
        private static void RemoveBaseParameter(IParameterDocument paramDoc, ParameterDescriptor paramDesc, IDictionary<ParameterName, object> parameters, ValueStore valueStore)
        {
            ParameterName baseParameterName = paramDesc.ExpressionDescriptor != null
                                                    ? paramDesc.ExpressionDescriptor.ParameterName
                                                    : null;
            
            // Both the map entry and the stored setting are removed, each only if present.
            if (parameters.ContainsKey(baseParameterName))
                parameters.Remove(baseParameterName);

            if (valueStore.GetIParameter(baseParameterName) != null)
                valueStore.RemoveSetting(baseParameterName);
        }

        protected override bool IsBaseParameter(IParameter param, out IParameter derivedParameter, IDictionary<ParameterName, object> parameters)
        {
            // Returns the first derived parameter in the map whose expression names param; when
            // several derived parameters share that base, only the first one gets the failure.
            foreach (IBasicParameter p in parameters.Values)
            {
                if (p.IsDerived && p.Descriptor.ExpressionDescriptor.ParameterName.Equals(param.Name))
                {
                    derivedParameter = p;
                    return true;
                }
            }

            derivedParameter = null;
            return false;
        }

        protected override DeviceSettings GetDeviceSettings(IDictionary parameters, IParameterDocument parameterDocument, IApplicationProtocolFactory applicationProtocolFactory)
        {
            Dictionary<ParameterName, object> nulldict = new Dictionary<ParameterName, object>(); // Maps not used for write.
            // The parameters go in the second argument here; the other maps are empty and the
            // saver gets the same parameter objects.
            return new DeviceSettings(parameterDocument, parameters, nulldict,
                                      nulldict, nulldict, nulldict, parameterDocument.SidDocument,
                                      new SettingsSaver(parameters.Values, new ArrayList(), new ArrayList(), new ArrayList(), new ArrayList(),
                                            parameterDocument.Session, applicationProtocolFactory));
        }
    }
}
