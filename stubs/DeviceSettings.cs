// Stand-in for the outside settings transfer (namespace Obtanix.Settings): reads the settings of a
// bench control into a settings store and writes the values of a store into the control, one
// setting a call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Settings
{
    public enum WriteSettingResult
    {
        Success,
        Failure
    }

    /// <summary>Reads the given parameters, arrays and tables from the control into File.</summary>
    public class SettingsSaver
    {
        private readonly Queue<object> _parameters;
        private readonly BenchSession _session;

        public SettingsSaver(ICollection parameters, ICollection arrays, ICollection tables, ICollection structures,
            ICollection logicManagers, ISession session, IApplicationProtocolFactory applicationProtocolFactory)
        {
            _parameters = new Queue<object>(parameters.Cast<object>().Concat(arrays.Cast<object>()).Concat(tables.Cast<object>()));
            _session = (BenchSession)session;
        }

        public ISettingsFile File { get; set; }

        public bool SaveNextSetting(Action<bool, ParameterName> settingSaved)
        {
            if (_parameters.Count == 0)
            {
                return false;
            }
            var parameter = (IParameter)_parameters.Dequeue();
            bool saved = true;
            try
            {
                var table = parameter as LookupTableParameter;
                if (table != null)
                {
                    TextValue[] arrays = _session.Bench.ReadTable(table.Descriptor);
                    File.AddSetting(table.Descriptor, arrays[arrays.Length - 1], arrays.Take(arrays.Length - 1).ToList());
                }
                else
                {
                    ParameterDescriptor descriptor = parameter is IArrayParameter
                        ? ((IArrayParameter)parameter).Descriptor : ((IBasicParameter)parameter).Descriptor;
                    File.AddSetting(descriptor, _session.Bench.Read(descriptor, _session.SidDocument));
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Reading " + parameter.Name + " failed: " + e.Message, "SettingsSaver");
                saved = false;
            }
            settingSaved(saved, parameter.Name);
            return true;
        }
    }

    /// <summary>Writes the values that File holds for the given parameters, arrays and tables into
    /// the control, each checked against its type, length and range.</summary>
    public class DeviceSettings
    {
        private readonly Queue<ParameterName> _names;
        private readonly DeviceParameterDocument _parameterDocument;

        public DeviceSettings(IParameterDocument parameterDocument, IDictionary parameters, IDictionary arrays, IDictionary tables,
            IDictionary structures, IDictionary logicManagers, Obtanix.Sid.ISidDocument sidDocument, SettingsSaver settingsSaver)
        {
            _parameterDocument = (DeviceParameterDocument)parameterDocument;
            _names = new Queue<ParameterName>(parameters.Keys.Cast<ParameterName>().Concat(arrays.Keys.Cast<ParameterName>())
                .Concat(tables.Keys.Cast<ParameterName>()));
        }

        public bool ExpectSaveValuesAfterSettingsLoad { get; set; }

        public ISettingsFile File { get; set; }

        public bool WriteNextSetting(Action<WriteSettingResult, ParameterName> settingWritten)
        {
            if (_names.Count == 0)
            {
                return false;
            }
            ParameterName name = _names.Dequeue();
            WriteSettingResult result = WriteSettingResult.Failure;
            try
            {
                if (Write(File.GetIParameter(name)))
                {
                    result = WriteSettingResult.Success;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Writing " + name + " failed: " + e.Message, "DeviceSettings");
            }
            settingWritten(result, name);
            return true;
        }

        private bool Write(IParameter setting)
        {
            var bench = _parameterDocument.Bench;
            var sid = _parameterDocument.SidDocument;
            var table = setting as LookupTableParameter;
            if (table != null)
            {
                var arrays = table.IndexArrays.Concat(new[] { table.OutputArray })
                    .Select(ElementsOf).ToList();
                var descriptors = table.Descriptor.IndexArrayDescriptors.Concat(new[] { table.Descriptor.OutputArrayDescriptor }).ToList();
                if (table.Descriptor.IsReadOnly || Enumerable.Range(0, arrays.Count).Any(i => !bench.Fits(descriptors[i], arrays[i], sid)))
                {
                    return false;
                }
                bench.WriteTable(table.Descriptor, arrays);
                return true;
            }
            var array = setting as IArrayParameter;
            ParameterDescriptor descriptor = array != null ? array.Descriptor : ((IBasicParameter)setting).Descriptor;
            TextValue value = array != null ? ElementsOf(array) : ((IBasicParameter)setting).TextValue;
            if (descriptor.IsReadOnly || !bench.Fits(descriptor, value, sid))
            {
                return false;
            }
            bench.Write(descriptor, value, sid);
            return true;
        }

        private static TextValue ElementsOf(IArrayParameter array)
        {
            return new TextValue(array.TextValue.Elements.Select(e => e.ToString()).ToArray(), null);
        }
    }
}
