// Stand-in for the outside SID descriptor model (namespace Obtanix.Sid.Descriptors): parameter
// names, parameter, table, event and group descriptors and the data types that convert, check and
// encode values, as read from the plain XML SID files described in the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using Obtanix.DataAccess;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    public class ParameterName
    {
        private readonly string _name;

        public ParameterName(string name)
        {
            _name = name;
        }

        public string EscapedName { get { return _name; } }
        public string DisplayName { get { return _name; } }

        public override bool Equals(object obj)
        {
            var other = obj as ParameterName;
            return other != null && other._name == _name;
        }

        public override int GetHashCode()
        {
            return _name == null ? 0 : _name.GetHashCode();
        }

        public override string ToString()
        {
            return _name;
        }
    }

    public interface IParameterDescriptor
    {
        ParameterName Name { get; }
    }

    public interface IDataTypeDescriptor
    {
        IConvertible ConvertToPrimitive(TextValue value);
        IConvertible[] ConvertToPrimitive(ArrayTextValue value);
        void WriteValueToStream(TextValue value, MemoryDataStream stream);
    }

    public interface IBasicDataTypeDescriptor : IDataTypeDescriptor
    {
    }

    public interface IArrayDescriptor : IDataTypeDescriptor
    {
        TextValue UserToDevice(TextValue value);
    }

    public interface IBitFieldDataTypeDescriptor
    {
        ParameterName BaseParameterName { get; }
    }

    public interface IFunctionDescriptor
    {
    }

    public class StructureParameterDescriptor
    {
    }

    public class LogicManagerDescriptor
    {
    }

    /// <summary>
    /// A SID data type: Bool, Int8, Int16, Int32, UInt8, UInt16, UInt32, Float32, String or Enum,
    /// with an optional range; Length is the element count of an array type (0 for a scalar).
    /// </summary>
    internal class DataTypeDescriptor : IBasicDataTypeDescriptor, IArrayDescriptor
    {
        internal DataTypeDescriptor(string type, string[] values, double? min, double? max, int length)
        {
            Type = type;
            Values = values ?? new string[0];
            Min = min;
            Max = max;
            Length = length;
        }

        internal string Type { get; private set; }
        internal string[] Values { get; private set; }
        internal double? Min { get; private set; }
        internal double? Max { get; private set; }
        internal int Length { get; private set; }

        /// <summary>Parses text in the value's culture; throws FormatException when it does not fit the type.</summary>
        internal IConvertible Parse(TextValue value)
        {
            string text = value.Text;
            CultureInfo culture = value.Culture ?? CultureInfo.InvariantCulture;
            try
            {
                switch (Type)
                {
                    case "Bool":
                        if (text == "1" || text == "0") return text == "1";
                        return bool.Parse(text);
                    case "Int8": return sbyte.Parse(text, NumberStyles.Integer, culture);
                    case "Int16": return short.Parse(text, NumberStyles.Integer, culture);
                    case "Int32": return int.Parse(text, NumberStyles.Integer, culture);
                    case "UInt8": return byte.Parse(text, NumberStyles.Integer, culture);
                    case "UInt16": return ushort.Parse(text, NumberStyles.Integer, culture);
                    case "UInt32": return uint.Parse(text, NumberStyles.Integer, culture);
                    case "Float32": return float.Parse(text, NumberStyles.Float, culture);
                    case "Enum":
                        if (Array.IndexOf(Values, text) < 0) throw new FormatException();
                        return text;
                    default: return text;
                }
            }
            catch (Exception e)
            {
                if (e is FormatException || e is OverflowException || e is ArgumentNullException)
                {
                    throw new FormatException(string.Format("Value '{0}' does not fit type {1}.", text, Type));
                }
                throw;
            }
        }

        /// <summary>The value as invariant text, the form that files and the bench keep.</summary>
        internal TextValue Normalize(TextValue value)
        {
            IConvertible primitive = Parse(value);
            return new TextValue(primitive is float ? ((float)primitive).ToString("R", CultureInfo.InvariantCulture)
                                                    : Convert.ToString(primitive, CultureInfo.InvariantCulture));
        }

        internal bool IsInRange(TextValue value)
        {
            IConvertible primitive = Parse(value);
            if (primitive is string || primitive is bool) return true;
            double number = primitive.ToDouble(CultureInfo.InvariantCulture);
            return (!Min.HasValue || number >= Min.Value) && (!Max.HasValue || number <= Max.Value);
        }

        internal bool IsValid(TextValue value)
        {
            try
            {
                return IsInRange(value);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public IConvertible ConvertToPrimitive(TextValue value)
        {
            return Parse(value);
        }

        public IConvertible[] ConvertToPrimitive(ArrayTextValue value)
        {
            return Array.ConvertAll(value.Elements, element => Parse(element));
        }

        public TextValue UserToDevice(TextValue value)
        {
            return Normalize(value);
        }

        public void WriteValueToStream(TextValue value, MemoryDataStream stream)
        {
            IConvertible primitive = Parse(value);
            switch (Type)
            {
                case "Bool": stream.Write(new[] { (byte)((bool)primitive ? 1 : 0) }); break;
                case "Int8": stream.Write(new[] { (byte)(sbyte)primitive }); break;
                case "UInt8": stream.Write(new[] { (byte)primitive }); break;
                case "Int16": stream.Write(BitConverter.GetBytes((short)primitive)); break;
                case "UInt16": stream.Write(BitConverter.GetBytes((ushort)primitive)); break;
                case "Int32": stream.Write(BitConverter.GetBytes((int)primitive)); break;
                case "UInt32": stream.Write(BitConverter.GetBytes((uint)primitive)); break;
                case "Float32": stream.Write(BitConverter.GetBytes((float)primitive)); break;
                case "Enum": stream.Write(new[] { (byte)Array.IndexOf(Values, (string)primitive) }); break;
                default: stream.WriteText((string)primitive); break;
            }
        }

        internal string DefaultText
        {
            get
            {
                switch (Type)
                {
                    case "Bool": return "False";
                    case "String": return string.Empty;
                    case "Enum": return Values.Length > 0 ? Values[0] : string.Empty;
                    default: return "0";
                }
            }
        }
    }

    /// <summary>A single bit of a base parameter, read as a Bool.</summary>
    internal class BitFieldDataTypeDescriptor : DataTypeDescriptor, IBitFieldDataTypeDescriptor
    {
        internal BitFieldDataTypeDescriptor(ParameterName baseParameterName, int bit)
            : base("Bool", null, null, null, 0)
        {
            BaseParameterName = baseParameterName;
            Bit = bit;
        }

        public ParameterName BaseParameterName { get; private set; }
        internal int Bit { get; private set; }
    }

    /// <summary>A derived value: base * Scale + Offset.</summary>
    public class ExpressionDescriptor
    {
        internal ExpressionDescriptor(ParameterName parameterName, double scale, double offset)
        {
            ParameterName = parameterName;
            Scale = scale;
            Offset = offset;
        }

        public ParameterName ParameterName { get; private set; }
        internal double Scale { get; private set; }
        internal double Offset { get; private set; }

        internal double Evaluate(double baseValue)
        {
            return baseValue * Scale + Offset;
        }

        public TextValue InverseEvaluate(TextValue value, CultureInfo culture, IDataTypeDescriptor baseType)
        {
            double derived = double.Parse(value.Text, NumberStyles.Float, value.Culture ?? CultureInfo.InvariantCulture);
            double baseValue = (derived - Offset) / Scale;
            var type = baseType as DataTypeDescriptor;
            if (type != null && type.Type != "Float32")
            {
                baseValue = Math.Round(baseValue);
            }
            return new TextValue(baseValue.ToString("R", culture), culture);
        }
    }

    public class ParameterDescriptor : IParameterDescriptor
    {
        internal ParameterDescriptor(ParameterName name, IDataTypeDescriptor dataType, string defaultText, uint? address,
            bool isReadOnly, bool isSetting, ExpressionDescriptor expression, string group)
        {
            Name = name;
            DataTypeDescriptor = dataType;
            Default = defaultText;
            Address = address;
            IsReadOnly = isReadOnly;
            IsSetting = isSetting;
            ExpressionDescriptor = expression;
            Group = group;
        }

        public ParameterName Name { get; private set; }
        public IDataTypeDescriptor DataTypeDescriptor { get; private set; }
        internal string Default { get; private set; }
        public uint? Address { get; private set; }
        public bool IsReadOnly { get; private set; }
        public bool IsSetting { get; private set; }
        public ExpressionDescriptor ExpressionDescriptor { get; private set; }
        internal string Group { get; private set; }

        public bool IsDerived
        {
            get { return ExpressionDescriptor != null || DataTypeDescriptor is IBitFieldDataTypeDescriptor; }
        }

        internal bool IsArray
        {
            get { return ((DataTypeDescriptor)DataTypeDescriptor).Length > 0; }
        }

        /// <summary>The same parameter taken as a setting, whatever this descriptor says.</summary>
        public ParameterDescriptor ToSettingDescriptor
        {
            get
            {
                return new ParameterDescriptor(Name, DataTypeDescriptor, Default, Address, IsReadOnly, true,
                    ExpressionDescriptor, Group);
            }
        }

        internal DataTypeDescriptor Type
        {
            get { return (DataTypeDescriptor)DataTypeDescriptor; }
        }

        /// <summary>The default as text: one value, or an array's elements.</summary>
        internal TextValue DefaultValue
        {
            get
            {
                string text = Default ?? Type.DefaultText;
                if (!IsArray)
                {
                    return new TextValue(text);
                }
                string[] elements = Default == null ? new string[Type.Length] : text.Split(',');
                if (Default == null)
                {
                    for (int i = 0; i < elements.Length; i++) elements[i] = Type.DefaultText;
                }
                return new TextValue(elements, CultureInfo.InvariantCulture);
            }
        }
    }

    public class LookupTableDescriptor
    {
        internal LookupTableDescriptor(ParameterName name, List<ParameterDescriptor> indexArrays, ParameterDescriptor outputArray,
            bool isReadOnly, bool isSetting, string group)
        {
            Name = name;
            IndexArrayDescriptors = indexArrays;
            OutputArrayDescriptor = outputArray;
            IsReadOnly = isReadOnly;
            IsSetting = isSetting;
            Group = group;
        }

        public ParameterName Name { get; private set; }
        public List<ParameterDescriptor> IndexArrayDescriptors { get; private set; }
        public ParameterDescriptor OutputArrayDescriptor { get; private set; }
        internal bool IsReadOnly { get; private set; }
        internal bool IsSetting { get; private set; }
        internal string Group { get; private set; }
    }

    public class AttributeDescriptor
    {
        internal AttributeDescriptor(string name, IDataTypeDescriptor dataType)
        {
            Name = name;
            DataTypeDescriptor = dataType;
        }

        public string Name { get; private set; }
        public IDataTypeDescriptor DataTypeDescriptor { get; private set; }
    }

    public class EventStatusDescriptor
    {
        internal EventStatusDescriptor(ParameterName name, List<AttributeDescriptor> attributes)
        {
            Name = name;
            Attributes = attributes;
        }

        internal ParameterName Name { get; private set; }
        public List<AttributeDescriptor> Attributes { get; private set; }
    }

    /// <summary>A SID group: the names of the parameters, arrays and tables it holds.</summary>
    public class GroupDescriptor
    {
        internal GroupDescriptor(string name)
        {
            Name = name;
            ParameterNames = new List<ParameterName>();
        }

        public string Name { get; private set; }
        internal List<ParameterName> ParameterNames { get; private set; }
    }
}
