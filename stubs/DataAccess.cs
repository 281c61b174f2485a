// Stand-in for the outside data access layer (namespace Obtanix.DataAccess): the network, session,
// device and parameter document contracts, text values and the setting parameters that hold them.
// The bench (Bench.cs) implements the contracts for the stand-in controls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    public enum BaudRateMode
    {
        AutoDetection,
        Baud_125KBit,
        Baud_250KBit,
        Baud_500KBit,
        Baud_1000KBit,
        Baud_115200,
        Baud_57600,
        Baud_38400,
        Baud_19200,
        Baud_9600
    }

    public interface INetworkProperties
    {
    }

    public interface INetworkPropertiesStore
    {
    }

    public interface IApplicationProtocolFactory
    {
    }

    public interface INetwork : IDisposable
    {
        bool CanConnect { get; }
        INetworkProperties Properties { get; }
        IApplicationProtocolFactory ApplicationProtocolFactory { get; }
        bool IsSingleDeviceNetwork { get; }
        IList<ISession> Sessions { get; }
        ISession GetSession(string deviceId);
        Device GetDevice(ISession session);
    }

    public interface ISession
    {
        string DeviceNetworkId { get; }
        string Identifier { get; }
        ApplicationIdentifier ApplicationId { get; }
        ISidDocument SidDocument { get; }
        bool IsConnected { get; }
        event Action<ISession> Aborted;
        event Action<ISession> SidRequested;
        event Action<ISession> Reconnecting;
    }

    /// <summary>A connected control: its session, parameter document and security.</summary>
    public class Device : IDisposable
    {
        internal Device(string identifier, ISession session, IParameterDocument parameterDocument, IDeviceSecurity security)
        {
            Identifier = identifier;
            Session = session;
            ParameterDocument = parameterDocument;
            Security = security;
        }

        public string Identifier { get; private set; }
        public ISession Session { get; private set; }
        public IParameterDocument ParameterDocument { get; private set; }
        public IDeviceSecurity Security { get; private set; }

        public void Dispose()
        {
            var disposable = Session as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
    }

    public delegate void SaveFinishedDelegate();

    public delegate void SaveFailedDelegate(string failure);

    public delegate void ChangeStatusEventHandler(object sender, EventArgs e);

    public interface IParameterDocument
    {
        ISession Session { get; }
        ISidDocument SidDocument { get; }
        IBasicParameter Parameter(ParameterName name);
        IArrayParameter GetArrayParameter(ParameterName name);
        LookupTableParameter GetTableParameter(ParameterName name);
        IEventStatusParameter GetEventStatusParameter(ParameterName name);
        void Save(SaveFinishedDelegate saveFinished, SaveFailedDelegate saveFailed, ISynchronizeInvoke synchronizeObject);
        void CancelSave();
        StructureParameter GetStructureParameter(ParameterName name);
    }

    public interface ISearchableParameterDocument
    {
    }

    /// <summary>A store of settings, filled by reads and drained by writes.</summary>
    public interface ISettingsFile
    {
        IParameter AddSetting(ParameterDescriptor descriptor, TextValue value);
        IParameter AddSetting(LookupTableDescriptor tableDescriptor, TextValue outputValue, IList<TextValue> indexValues);
        void RemoveSetting(ParameterName name);
        IParameter GetIParameter(ParameterName paramName);
    }

    public interface IDeviceSettings
    {
    }

    public interface ILogicManagerParameter
    {
    }

    public class BitFieldParameter
    {
    }

    public class StructureParameter
    {
    }

    public class ParameterWriter
    {
    }

    public class ParameterWriteScheduler
    {
    }

    public class DeviceName
    {
        public DeviceName(string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }
    }

    public class DesignedDeviceApplication
    {
        public DesignedDeviceApplication(DeviceName deviceName, ISidDocument sidDocument)
        {
            DeviceName = deviceName;
            SidDocument = sidDocument;
        }

        internal DeviceName DeviceName { get; private set; }
        internal ISidDocument SidDocument { get; private set; }
    }

    /// <summary>A value as text in a culture: one value, or the elements of an array.</summary>
    public class TextValue
    {
        public TextValue(string text)
            : this(text, CultureInfo.InvariantCulture)
        {
        }

        public TextValue(string text, CultureInfo culture)
        {
            Text = text;
            Culture = culture;
        }

        public TextValue(string[] elements, CultureInfo culture)
        {
            Elements = elements;
            Culture = culture;
        }

        internal string Text { get; private set; }
        internal string[] Elements { get; private set; }
        internal CultureInfo Culture { get; private set; }

        public override string ToString()
        {
            return Elements != null ? string.Join(",", Elements) : Text;
        }
    }

    /// <summary>The elements of an array value.</summary>
    public class ArrayTextValue
    {
        internal ArrayTextValue(TextValue[] elements)
        {
            Elements = elements;
        }

        public TextValue[] Elements { get; private set; }

        public override string ToString()
        {
            return string.Join(",", Array.ConvertAll(Elements, e => e.ToString()));
        }
    }

    public interface IParameter
    {
        ParameterName Name { get; }
        DateTime ValueUpdatedTime { get; set; }
        bool IsValued { get; }
    }

    public interface IBasicParameter : IParameter
    {
        ParameterDescriptor Descriptor { get; }
        TextValue TextValue { get; }
        bool IsDerived { get; }
        bool IsValidValue(TextValue value);
        void WriteValue(TextValue value, Action writeFinished, Action<string> writeFailed);
    }

    public interface IArrayParameter : IParameter
    {
        ParameterDescriptor Descriptor { get; }
        ArrayTextValue TextValue { get; }
        int Size { get; }
    }

    public interface IStructure
    {
    }

    public interface IEventStatusParameter
    {
        EventStatusDescriptor Descriptor { get; }
        TextValue ExtractAttributeValue(IStructure eventData, AttributeDescriptor attribute);
        event Action<IStructure[]> StatusChanged;
        void UpdateValue();
    }

    /// <summary>A setting that holds one value in invariant text.</summary>
    internal class BasicParameter : IBasicParameter
    {
        internal BasicParameter(ParameterDescriptor descriptor, TextValue value)
        {
            Descriptor = descriptor;
            TextValue = Check(descriptor, value);
        }

        public ParameterName Name { get { return Descriptor.Name; } }
        public DateTime ValueUpdatedTime { get; set; }
        public bool IsValued { get { return true; } }
        public ParameterDescriptor Descriptor { get; private set; }
        public TextValue TextValue { get; private set; }
        public bool IsDerived { get { return Descriptor.IsDerived; } }

        public bool IsValidValue(TextValue value)
        {
            return Descriptor.Type.IsValid(value);
        }

        public void WriteValue(TextValue value, Action writeFinished, Action<string> writeFailed)
        {
            TextValue = Check(Descriptor, value);
            ValueUpdatedTime = DateTime.Now;
            if (writeFinished != null) writeFinished();
        }

        internal static TextValue Check(ParameterDescriptor descriptor, TextValue value)
        {
            try
            {
                return descriptor.Type.Normalize(value);
            }
            catch (FormatException)
            {
                throw new FormatException(string.Format("Value {0} is not valid for {1}.", value, descriptor.Name.DisplayName));
            }
        }
    }

    /// <summary>A setting that holds the elements of an array in invariant text.</summary>
    internal class ArrayParameter : IArrayParameter
    {
        internal ArrayParameter(ParameterDescriptor descriptor, TextValue value)
        {
            Descriptor = descriptor;
            string[] elements = value.Elements ?? value.Text.Split(',');
            if (elements.Length != descriptor.Type.Length)
            {
                throw new FormatException(string.Format("{0} takes {1} values, not {2}.", descriptor.Name.DisplayName,
                    descriptor.Type.Length, elements.Length));
            }
            TextValue = new ArrayTextValue(Array.ConvertAll(elements,
                element => BasicParameter.Check(descriptor, new TextValue(element, value.Culture))));
        }

        public ParameterName Name { get { return Descriptor.Name; } }
        public DateTime ValueUpdatedTime { get; set; }
        public bool IsValued { get { return true; } }
        public ParameterDescriptor Descriptor { get; private set; }
        public ArrayTextValue TextValue { get; private set; }
        public int Size { get { return TextValue.Elements.Length; } }
    }

    public class LookupTableData
    {
        internal LookupTableData(IEnumerable<IArrayParameter> arrays)
        {
            Arrays = arrays;
        }

        public IEnumerable<IArrayParameter> Arrays { get; private set; }
    }

    /// <summary>A lookup table setting: its index arrays and its output array.</summary>
    public class LookupTableParameter : IParameter
    {
        internal LookupTableParameter(LookupTableDescriptor descriptor, IList<TextValue> indexValues, TextValue outputValue)
        {
            if (indexValues.Count != descriptor.IndexArrayDescriptors.Count)
            {
                throw new FormatException(string.Format("{0} takes {1} index arrays, not {2}.", descriptor.Name.DisplayName,
                    descriptor.IndexArrayDescriptors.Count, indexValues.Count));
            }
            Descriptor = descriptor;
            IndexArrays = new IArrayParameter[indexValues.Count];
            for (int i = 0; i < IndexArrays.Length; i++)
            {
                IndexArrays[i] = new ArrayParameter(descriptor.IndexArrayDescriptors[i], indexValues[i]);
            }
            OutputArray = new ArrayParameter(descriptor.OutputArrayDescriptor, outputValue);
        }

        public LookupTableDescriptor Descriptor { get; private set; }
        public IArrayParameter[] IndexArrays { get; private set; }
        public IArrayParameter OutputArray { get; private set; }
        public ParameterName Name { get { return Descriptor.Name; } }
        public DateTime ValueUpdatedTime { get; set; }
        public bool IsValued { get { return true; } }

        public LookupTableData Value
        {
            get
            {
                var arrays = new List<IArrayParameter>(IndexArrays);
                arrays.Add(OutputArray);
                return new LookupTableData(arrays);
            }
        }
    }

    public static class ParameterBuilder
    {
        /// <summary>A setting for the descriptor holding the value, or the SID default when it is null;
        /// throws FormatException when the value does not fit the type or the length.</summary>
        public static IParameter CreateSettingParameter(ParameterDescriptor descriptor, ISettingsFile file, TextValue value)
        {
            value = value ?? descriptor.DefaultValue;
            if (descriptor.IsArray)
            {
                return new ArrayParameter(descriptor, value);
            }
            return new BasicParameter(descriptor, value);
        }

        public static LookupTableParameter CreateLookupTableParameter(LookupTableDescriptor descriptor, ISettingsFile file)
        {
            var indexValues = descriptor.IndexArrayDescriptors.ConvertAll(index => index.DefaultValue);
            return new LookupTableParameter(descriptor, indexValues, descriptor.OutputArrayDescriptor.DefaultValue);
        }

        public static LookupTableParameter CreateLookupTableParameter(LookupTableDescriptor descriptor, ISettingsFile file,
            TextValue outputValue, IList<TextValue> indexValues)
        {
            return new LookupTableParameter(descriptor, indexValues, outputValue);
        }
    }
}
