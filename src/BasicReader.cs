/*
 * Reads single-valued parameters by name. The constructor hands AddParameter to ValueReader, which
 * puts each found parameter in the read map. For a derived parameter it also adds the base, so the
 * base is read from the device too. Results are then gathered from the value store by the
 * requested names.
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
    internal class BasicReader : ValueReader
    {
        internal BasicReader(string[] parameterNames, IParameterDocument parameterDocument, Action valuesRead, IApplicationProtocolFactory applicationProtocolFactory)
            : base(parameterNames, parameterDocument, valuesRead, AddParameter, applicationProtocolFactory)
        {
        }

        private static void AddParameter(string parameterName, Dictionary<ParameterName, object> parameters, IParameterDocument parameterDocument, IDictionary<string, string> errorMsgs)
        {            
            IBasicParameter param = parameterDocument.Parameter(new ParameterName(parameterName));

            if (param == null)
            {
                errorMsgs.Add(parameterName, "Parameter cannot be found or is not a supported type.");
                return;
            }

            // A derived parameter needs its base in the map, and the base is added before the
            // derived entry itself.
            if (param.IsDerived)
                AddBaseParameter(parameterDocument, param.Descriptor, parameters);

            // A name requested twice, or already added as another parameter's base, is read once.
            parameters[param.Name] = param;
        }

        private static void AddBaseParameter(IParameterDocument paramDoc, ParameterDescriptor paramDesc, IDictionary<ParameterName, object> parameters)
        {
            // The base name comes from the expression when there is one; otherwise the data type
            // is taken to be a bit field and its base name is used.
            ParameterName baseParameterName = paramDesc.ExpressionDescriptor != null
                                                    ? paramDesc.ExpressionDescriptor.ParameterName
                                                    : ((IBitFieldDataTypeDescriptor)paramDesc.DataTypeDescriptor).BaseParameterName;
            
            // A base already present, whether requested or added for another derived parameter, is
            // kept rather than added twice.
            if (!parameters.ContainsKey(baseParameterName))
                parameters.Add(baseParameterName, paramDoc.Parameter(baseParameterName));
        }

        protected override SettingsSaver GetSettingsSaver(IDictionary parameters, IParameterDocument parameterDocument, IApplicationProtocolFactory applicationProtocolFactory)
        {
            return new SettingsSaver(parameters.Values, new ArrayList(), new ArrayList(), new ArrayList(), new ArrayList(), parameterDocument.Session, applicationProtocolFactory);
        }

        protected override ICollection GetValues(ValueStore valueStore, string[] parameterNames, IDictionary<string, string> errorMsgs)
        {
            return valueStore.GetValues(parameterNames, errorMsgs) as ICollection;
        }

        protected override void AddSetting(ValueStore valueStore, IDictionary parameters, ParameterName paramName)
        {
            // ValueReader calls this when a read fails, and only the parameter's descriptor, with
            // no value, is added to the store.
            valueStore.AddSetting(((IBasicParameter)parameters[paramName]).Descriptor);
        }
    }
}
