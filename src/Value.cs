using System;
using System.Collections.Generic;

using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Settings;

namespace Obtanix.Automation
{
   /// <summary>
   /// Represents a parameter value read from a device.
   /// </summary>
   public class Value
       : IValue
   {
       private readonly DateTime _timeStamp;
       private readonly string _errorMessage;

       /// <summary>
       /// Null when the value could not be read; ErrorMessage then explains why.
       /// </summary>
       private readonly IConvertible _value;

       /// <summary>
       /// Constructs an instance with the given time stamp, error message and data.
       /// </summary>
       /// <param name="timeStamp">time that value was read</param>
       /// <param name="errorMessage">Value for <see cref="IValue.ErrorMessage"/> that describes any problems which might have occurred retaining the value, or
       /// <c>null</c> if no problems occurred.</param>
       /// <param name="value">defined value</param>
       public Value(DateTime timeStamp, string errorMessage, IConvertible value)
       {
           _timeStamp = timeStamp;
           _errorMessage = errorMessage;
           _value = value;
       }
   

       /// <summary>
       /// Gets the value of <paramref name="timeStamp"/>.
       /// </summary>
       public DateTime TimeStamp
       {
           get { return _timeStamp; }
       }

       /// <summary>
       /// Gets the value of <paramref name="errorMessage"/>.
       /// </summary>
       public string ErrorMessage
       {
           get 
           { 
               return _errorMessage;
           }
       }

       /// <summary>
       /// Gets the value of <paramref name="value"/>.
       /// </summary>
       public IConvertible Data
       {
           get { return _value; }
       }

       /// <summary>
       /// A value with no data, such as an error result, renders as an empty string rather than
       /// throwing.
       /// </summary>
       public override string ToString()
       {
           if (_value == null)
           {
               return string.Empty;
           }
           return _value.ToString();
       }
   }

    /// <summary>
    /// An in-memory parameter store that supplies values for requested parameter names.
    /// </summary>
    internal class ValueStore
        : ISettingsFile, ISearchableParameterDocument, IParameterDocument, IDisposable
    {

        #region IParameterDocument Members

        /// <summary>
        /// Returns one Value per requested name, in request order. An entry in errorMsgs takes
        /// precedence over any stored value, and a missing or unvalued parameter becomes an error
        /// entry with null data.
        /// </summary>
        internal ICollection<Value> GetValues(string[] parameterNames, IDictionary<string, string> errorMsgs)
        {
            List<Value> returnValues = new List<Value>();

            foreach (string parameter in parameterNames)
            {
                Value val = null;

                IBasicParameter param = null;
                ParameterName paramName = new ParameterName(parameter);

                if (_basicParameters.ContainsKey(paramName))
                {
                    param = _basicParameters[paramName];
                }

                if (errorMsgs.ContainsKey(parameter))
                {
                    // Error and unavailable results take the current time, because no device
                    // update time exists for them.
                    val = new Value(DateTime.Now, errorMsgs[parameter], null);
                }
                else if (param == null || !param.IsValued)
                {
                    val = new Value(DateTime.Now, "Value for " + parameter + " not available.", null);
                }
                else
                {
                    IConvertible primitive = param.Descriptor.DataTypeDescriptor.ConvertToPrimitive(param.TextValue);
                    // An empty error message marks a successful read; failed reads always carry a
                    // non-empty message.
                    val = new Value(param.ValueUpdatedTime, string.Empty, primitive);
                }
                
                returnValues.Add(val);
            }

            return returnValues.ToArray();
        }

        /// <summary>
        /// Same rules as GetValues, applied to array parameters.
        /// </summary>
        internal ICollection<ArrayValue> GetArrayValues(string[] parameterNames, IDictionary<string, string> errorMsgs)
        {
            List<ArrayValue> returnValues = new List<ArrayValue>();

            foreach (string parameter in parameterNames)
            {
                ArrayValue val = null;

                IArrayParameter param = null;
                ParameterName paramName = new ParameterName(parameter);

                if (_arrayParameters.ContainsKey(paramName))
                {
                    param = _arrayParameters[paramName];
                }

                if (errorMsgs.ContainsKey(parameter))
                {
                    val = new ArrayValue(DateTime.Now, errorMsgs[parameter], null);
                }
                else if (param == null || !param.IsValued)
                {
                    val = new ArrayValue(DateTime.Now, "Value for " + parameter + " not available.", null);
                }
                else
                {
                    IConvertible[] primitive
                        = param.Descriptor.DataTypeDescriptor.ConvertToPrimitive(param.TextValue);
                    val = new ArrayValue(param.ValueUpdatedTime, string.Empty, primitive);
                }

                returnValues.Add(val);
            }

            return returnValues.ToArray();
        }

        /// <summary>
        /// Same rules as GetValues, applied to lookup tables; the index and output arrays are both
        /// converted.
        /// </summary>
        internal ICollection<LookupTableValue> GetLookupTableValues(string[] parameterNames, IDictionary<string, string> errorMsgs)
        {
            List<LookupTableValue> returnValues = new List<LookupTableValue>();

            foreach (string parameter in parameterNames)
            {
                LookupTableValue val = null;

                LookupTableParameter param = null;
                ParameterName paramName = new ParameterName(parameter);

                if (_lookupTableParameters.ContainsKey(paramName))
                {
                    param = _lookupTableParameters[paramName];
                }

                if (errorMsgs.ContainsKey(parameter))
                {
                    val = new LookupTableValue(DateTime.Now, errorMsgs[parameter], null, null);
                }
                else if (param == null || !param.IsValued)
                {
                    val = new LookupTableValue(DateTime.Now, "Value for " + parameter + " not available.", null, null);
                }
                else
                {
                    IConvertible[][] indexValues = new IConvertible[param.IndexArrays.Length][];
                    // This allocation is replaced by the converted output array below; only its
                    // type matters.
                    IConvertible[] outputValues = new IConvertible[param.OutputArray.Size];

                    int i = 0;
                    // Assumes the descriptor lists exactly as many index arrays as
                    // param.IndexArrays holds, in the same order; a longer list would run past the
                    // end of indexValues.
                    foreach (ParameterDescriptor pd in param.Descriptor.IndexArrayDescriptors)
                    {
                        indexValues[i]
                            = pd.DataTypeDescriptor.ConvertToPrimitive(param.IndexArrays[i].TextValue);
                        i++;
                    }

                    outputValues = 
                        param.Descriptor.OutputArrayDescriptor.DataTypeDescriptor.ConvertToPrimitive(param.OutputArray.TextValue);

                    // Unlike scalar and array values, the timestamp here is the read time, not the
                    // parameter's update time.
                    val = new LookupTableValue(DateTime.Now, string.Empty, indexValues, outputValues);
                }

                returnValues.Add(val);
            }

            return returnValues.ToArray();
        }

        #endregion

        #region ISettingsFile Members

        public ILogicManagerParameter AddSetting(LogicManagerDescriptor descriptor)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This method should be used to add settings that you are interested in. Call <see cref="ParameterDescriptor.IsSetting"/> 
        /// to determine whether the parameter is a setting or whether it is a nonsetting. If a nonsetting is specified the descriptor 
        /// will be converted to a setting descriptor using the <see cref="ParameterDescriptor.ToSettingDescriptor"/> method. 
        /// </summary>
        /// <param name="descriptor">settings descriptor to be added.</param>
        /// <returns>An object representing the setting.</returns>
        /// <exception cref="InputArgumentUsageException">If the number of custom complex data type properties are not 0.</exception>
        public IParameter AddSetting(ParameterDescriptor descriptor)
        {
            return AddSetting(descriptor, null);
        }

        /// <summary>
        /// This method should only be used to add individual bits to a bit vector. Otherwise, see the
        /// simpler AddSetting(ParameterDescriptor descriptor) method to specify settings you're interested in.
        ///
        /// This method should be used to add settings that you are interested in. Call <see cref="ParameterDescriptor.IsSetting"/> 
        /// to determine whether the parameter is a setting or whether it is a nonsetting. If a nonsetting is specified the descriptor 
        /// will be converted to a setting descriptor using the <see cref="ParameterDescriptor.ToSettingDescriptor"/> method.
        /// </summary>
        /// <param name="descriptor">settings descriptor to be added.</param>
        /// <param name="value">the value to be given to the setting upon its creation.</param>
        /// <returns>an object representing the setting.</returns>
        /// <exception cref="InputArgumentUsageException">If the number of custom complex data type properties are
        /// not 0 and value is not null, or if the number of custom complex data type properties are 0 and value is null.</exception>
        public IParameter AddSetting(ParameterDescriptor descriptor, TextValue value)
        {
            // Adding a name that already exists returns the existing parameter, and the supplied
            // value is ignored.
            IParameter retVal;

            if (_basicParameters.ContainsKey(descriptor.Name))
            {
                retVal = _basicParameters[descriptor.Name];
            }
            else if (_arrayParameters.ContainsKey(descriptor.Name))
            {
                retVal = _arrayParameters[descriptor.Name];
            }
            else 
            {              
                // ToSettingDescriptor will return a setting parameter even if the passed 
                // descriptor is not a setting parameter.
                ParameterDescriptor settingDescriptor = descriptor.IsSetting ?
                                                            descriptor : 
                                                            descriptor.ToSettingDescriptor;
                // Parameters that are neither basic nor array are returned but not stored, so
                // later lookups by name will not find them.
                retVal = ParameterBuilder.CreateSettingParameter(settingDescriptor, this, value);
                if (retVal != null)
                {
                    retVal.ValueUpdatedTime = DateTime.Now;
                    if (retVal is IBasicParameter)
                    {
                        _basicParameters.Add(retVal.Name, (IBasicParameter) retVal);
                    }
                    else if (retVal is IArrayParameter)
                    {
                        _arrayParameters.Add(retVal.Name, (IArrayParameter) retVal);
                    }
                }               
            }

            return retVal;
        }

        /// <summary>
        /// This method should be used to add settings that you are interested in. 
        /// </summary>
        /// <param name="descriptor">settings descriptor to be added.</param>
        /// <returns>An object representing the setting.</returns>
        /// <exception cref="InputArgumentUsageException">If the number of custom complex data type properties are not 0.</exception>
        public IParameter AddSetting(LookupTableDescriptor descriptor)
        {
            return AddSetting(descriptor, null, null);
        }

        /// <summary>
        /// This method should only be used to add individual lookup table bits lookup table bit vector. Otherwise, see the
        /// simpler AddSetting(ParameterDescriptor descriptor) method to specify settings you're interested in.
        ///
        /// This method should be used to add settings that you are interested in.
        /// </summary>
        /// <param name="tableDescriptor">lookup table description to use when creating a model of the specified lookup table.</param>
        /// <param name="outputValue">the default output value of the lookup table.</param>
        /// <param name="indexValues">the default index of the lookup table.</param>
        /// <returns>an object representing the setting.</returns>
        /// <exception cref="InputArgumentUsageException">If the number of custom complex data type properties are
        /// not 0 and value is not null, or if the number of custom complex data type properties are 0 and value is null.</exception>
        public IParameter AddSetting(
            LookupTableDescriptor tableDescriptor, TextValue outputValue, IList<TextValue> indexValues)
        {
            LookupTableParameter retVal;

            // A repeated table name returns the existing table, and the supplied values are
            // ignored.
            if (_lookupTableParameters.ContainsKey(tableDescriptor.Name))
            {
                retVal = _lookupTableParameters[tableDescriptor.Name];
            }
            else 
            {
                retVal = CreateLookupTableParameter(tableDescriptor, outputValue, indexValues);
                if (retVal != null)
                {
                    retVal.ValueUpdatedTime = DateTime.Now;
                    _lookupTableParameters.Add(retVal.Name, retVal);
                }
            }

            return retVal;
        }

        LookupTableParameter CreateLookupTableParameter(LookupTableDescriptor tableDescriptor, TextValue outputValue, IList<TextValue> indexValues)
        {
              // Default values are used unless both the output value and the index values are
              // supplied.
              return outputValue == null || indexValues == null ? 
                ParameterBuilder.CreateLookupTableParameter(tableDescriptor, this) :
                ParameterBuilder.CreateLookupTableParameter(tableDescriptor, this, outputValue, indexValues);
        }


        public IParameter AddSetting(StructureParameterDescriptor descriptor)
        {
            throw new NotImplementedException();
        }

        public IParameter AddSetting(StructureParameterDescriptor descriptor, TextValue value)
        {
            throw new NotImplementedException();
        }

        public void RemoveSetting(ParameterName name)
        {
            _basicParameters.Remove(name);
            _arrayParameters.Remove(name);
            _lookupTableParameters.Remove(name);
        }

        public IParameter GetIParameter(ParameterName paramName)
        {
            if (_basicParameters.ContainsKey(paramName))
            {
                return _basicParameters[paramName];
            }
            if (_arrayParameters.ContainsKey(paramName))
            {
                return _arrayParameters[paramName];
            }
            return GetTableParameter(paramName);
        }

        public void AssociateWith(ISidDocument sidDocument)
        {
            throw new NotImplementedException();
        }

        public string SidSpecification
        {
            get { throw new NotImplementedException(); }
        }

        public ApplicationIdentifier SidIdentifier
        {
            get { throw new NotImplementedException(); }
        }

        public string ApplicationDescription
        {
            get { throw new NotImplementedException(); }
        }

        public bool StrictSpecificationCompatibility
        {
            get { throw new NotImplementedException(); }
        }

        public bool PartialSettingsCreationAllowed
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsPartial
        {
            get { throw new NotImplementedException(); }
        }

        public string Notes
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IParameterDocument Members

        Dictionary<ParameterName, IBasicParameter> _basicParameters = 
            new Dictionary<ParameterName, IBasicParameter>();

        Dictionary<ParameterName, IArrayParameter> _arrayParameters =
            new Dictionary<ParameterName, IArrayParameter>();

        Dictionary<ParameterName, LookupTableParameter> _lookupTableParameters =
            new Dictionary<ParameterName, LookupTableParameter>();

        public IBasicParameter Parameter(ParameterName paramName)
        {
            // Throws KeyNotFoundException for a name that was never added as a basic parameter.
            return _basicParameters[paramName];
        }

        public IBasicParameter Parameter(ParameterDescriptor paramDesc)
        {
            // Adds the setting on first request; an array descriptor would then fail in the lookup
            // below.
            IParameter param = AddSetting(paramDesc);
            return Parameter(param.Name);
        }

        public IBasicParameter FunctionParameter(ParameterName functionName, ParameterName paramName)
        {
            throw new NotImplementedException();
        }

        public IBasicParameter FunctionParameter(IFunctionDescriptor functionDescriptor, ParameterName paramName)
        {
            throw new NotImplementedException();
        }

        public BitFieldParameter GetBitFieldParameter(ParameterDescriptor bitDescriptor, ParameterDescriptor bitVectorDescriptor)
        {
            throw new NotImplementedException();
        }

        public IFunctionDescriptor FunctionDescriptor(ParameterName functionName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns null for unknown names, unlike Parameter, which throws.
        /// </summary>
        public LookupTableParameter GetTableParameter(ParameterName tableName)
        {
            if (_lookupTableParameters.ContainsKey(tableName))
            {
                return _lookupTableParameters[tableName];
            }
            return null;
        }

        public IArrayParameter GetArrayParameter(ParameterName arrayName)
        {
            if (_arrayParameters.ContainsKey(arrayName))
            {
                return _arrayParameters[arrayName];
            }
            return null;
        }

        #endregion

        #region ISaveable Members

        public bool HasChanged
        { 
            get { throw new NotImplementedException(); }
        }

        public void Save(SaveFinishedDelegate saveFinished, SaveFailedDelegate saveFailed, System.ComponentModel.ISynchronizeInvoke synchronizeObject)
        {
            throw new NotImplementedException();
        }

        public void CancelSave()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IParameterDocument Members

        public ISidDocument SidDocument
        {
            get { throw new NotImplementedException(); }
        }

        public ISession Session
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsCompatibleWithSession(ISession session)
        {
            throw new NotImplementedException();
        }

        public IEventStatusParameter GetEventStatusParameter(ParameterName name)
        {
            throw new NotImplementedException();
        }

        public ILogicManagerParameter GetLogicManagerParameter(ParameterName name)
        {
            throw new NotImplementedException();
        }

        StructureParameter IParameterDocument.GetStructureParameter(ParameterName name)
        {
            throw new NotImplementedException();
        }

        #endregion

        public event ChangeStatusEventHandler Changed;

        #region ISettingsFile Members

	    /// <summary>
	    /// Gets a device settings for read.
	    /// </summary>
	    /// <seealso cref="Obtanix.DataAccess.ISettingsFile.GetSettingsForRead"/>
	    public IDeviceSettings GetSettingsForRead()
	    {
		    throw new System.NotImplementedException();
	    }

	    /// <summary>
	    /// Gets a device settings for write.
	    /// </summary>
	    /// <seealso cref="Obtanix.DataAccess.ISettingsFile.GetSettingsForWrite"/>
	    public IDeviceSettings GetSettingsForWrite()
	    {
		    throw new System.NotImplementedException();
	    }

        public DesignedDeviceApplication DesignedDeviceApplication
        {
            get
            {
                throw new System.NotImplementedException();
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Determines if the settings file supports the given device type.
        /// </summary>
        /// <param name="deviceName">The device type.</param>
        /// <returns>True if supported, false otherwise.</returns>
        public bool IsAssociatedWithDevice(DeviceName deviceName)
        {
            throw new NotImplementedException();
        }

        public string[] SearchValue(string searchExpression, System.Text.RegularExpressions.RegexOptions options, ParameterName parameterName)
        {
            throw new NotImplementedException();
        }

        public ParameterWriter GetParameterWriter(IParameterDocument targetParameterDocument, Action writeFinished, Action<string> writeFailed)
        {
            throw new Exception("The method or operation is not implemented.");
        }

	    /// <summary>
	    /// Gives acess to methods for scheduling io write calls.
	    /// </summary>
	    /// <seealso cref="Obtanix.DataAccess.ISearchableParameterDocument.ParameterWriteScheduler"/>
        public ParameterWriteScheduler ParameterWriteScheduler
        {
            get { return _parameterWriteScheduler; }
        }

        #endregion

        private ParameterWriteScheduler _parameterWriteScheduler = new ParameterWriteScheduler();
    }
}
