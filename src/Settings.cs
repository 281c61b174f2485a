/*
 * Creates or opens a device settings file, sets its values by name, saves it, and flattens it into
 * address and byte pairs for merging into a programming file. Either constructor shows a tray icon
 * whose menu closes the file by calling Dispose. Opening an existing file also checks its version
 * and its fit with the SID document. Setters go from name to descriptor to setting, then validate
 * the text before writing it. GetMergeEnumerator checks that the programming file carries the same
 * SID identifier, then encodes each stored setting in the SID's byte order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using Obtanix.DataAccess;
using Obtanix.Settings;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.SettingsConversion;
using Obtanix.Utility;

namespace Obtanix.Automation
{
    public class Settings :  IDisposable, ISettingsWrite1
    {
        /// <summary>
        /// Tray tooltip; inside the NotifyIcon initializer the right-hand Text resolves to this
        /// constant, the left-hand one to the icon's property.
        /// </summary>
        internal const string Text = "ToolKit Automation - Creating Settings File";

        private SettingsFile _settingsFile;
        private ISidDocument _sidDocument;

        private NotifyIcon _notifyIcon;

        /// <summary>
        /// Round-trip format, so the written float text parses back to the same float.
        /// </summary>
        private static readonly string RoundTripFormat = "r";

        /// <summary>
        /// Starts a new settings file from the SID document and the given descriptor groups; no
        /// file is read.
        /// </summary>
        internal Settings(ISidDocument sidDocument, ICollection<GroupDescriptor> groups)
        {
            SetupNotifyIcon();

            _sidDocument = sidDocument;
            _settingsFile = new SettingsFile(_sidDocument, groups);
        }
        
        /// <summary>
        /// Opens an existing file. The version check runs before the compatibility check, and
        /// either failure throws after tracing the path and releasing the tray icon and the file.
        /// </summary>
        internal Settings(string filePath, ISidDocument sidDocument)
        {
            SetupNotifyIcon();

            _settingsFile = new SettingsFile(filePath);
            // The file must be read before its Version can be checked.
            _settingsFile.Read();
            if (!SettingsFile.IsSupportedVersion(_settingsFile.Version))
            {
                System.Diagnostics.Trace.WriteLine("Settings file version is not supported in " + filePath, "Settings"); 
                Dispose();
                throw new InvalidOperationException("Settings file version is not supported");
            }

            _sidDocument = sidDocument;
            if (!_settingsFile.IsCompatibleWith(_sidDocument))
            {
                System.Diagnostics.Trace.WriteLine(String.Format("Settings file {0} and SID document are not compatible",
                                                            filePath), "Settings");
                Dispose();
                throw new InvalidOperationException("The settings file and SID document are not compatible");
            }
        }

        private void SetupNotifyIcon()
        {
            // The icon stays visible for the object's life; choosing Close Settings File disposes
            // this object, so later calls on it fail.
            _notifyIcon = new NotifyIcon
                              {
                                  Icon = Obtanix.Automation.Properties.Resources.ToolKit,
                                  Visible = true,
                                  Text = Text,
                                  ContextMenu = new ContextMenu(new []{
                                        new MenuItem("&Close Settings File", (sender, e) =>
                                                                        {
                                                                            Dispose();
                                                                        })
                                  })
                              };
        }

        #region Dispose

        public void Dispose()
        {
            // Each resource is released and nulled under its own check, so a second call, for
            // example from the tray menu, does nothing.
            if (_settingsFile != null)
            {
                _settingsFile.Dispose();
                _settingsFile = null;
            }

            if (_notifyIcon != null)
            {
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
            
            _sidDocument = null;
        }

        #endregion

        #region Save

        public void SaveToFile(string filePath)
        {
            string saveFailure = null;
            _settingsFile.FilePath = filePath;
            // Success does nothing and the failure text is captured locally; the check below sees
            // only a failure reported before Save returns.
            _settingsFile.Save(() => { }, failure => saveFailure = failure, null);
            
            if (saveFailure != null)
            {
                throw new ArgumentException("Save Failed: " + saveFailure);
            }
        }

        #endregion

        #region Program Interface

        public bool IsCompatibleProgrammingFile(Func<uint, string> getSidIdentifier)
        {
            string diagnostics;
            // Diagnostics hold the mismatch or missing-address text, and null on a match.
            var toReturn = IsCompatibleProgrammingFile(getSidIdentifier, out diagnostics);
            System.Diagnostics.Trace.WriteLine(diagnostics, "Settings.IsCompatibleWithProgramFile");

            return toReturn;
        }

        public IEnumerator<AddressValuePair> GetMergeEnumerator(Func<uint, string> getSidIdentifier)
        {
            string diagnostics;
            if(!IsCompatibleProgrammingFile(getSidIdentifier, out diagnostics))
            {
                throw new Exception(diagnostics);
            }

            var toReturn = new List<AddressValuePair>();
            // MemoryDataStream takes a little-endian flag, so a most-significant-byte-first SID
            // passes false.
            AddSettings(toReturn, !_sidDocument.IsMostSignificantByteFirst);
            // All pairs are encoded before the enumerator is returned, so encoding traces appear
            // during this call.
            return toReturn.GetEnumerator();
        }

        private bool IsCompatibleProgrammingFile(Func<uint, string> getSidIdentifier, out string error)
        {
            // The SID must give an address for its identifier; getSidIdentifier reads the
            // programming file's identifier at that address.
            var sidAddress = _sidDocument.IdentifierAddress;
            if(!sidAddress.HasValue)
            {
                error = "The SID does not have an address for the SID identifier";
                return false;
            }

            var programmingFileIdentifier = getSidIdentifier(_sidDocument.IdentifierAddress.Value);
            // Compared as strings. Example: with SID identifier 42, "42" gives a null error and
            // true, while "41" gives "Programming file SID identifier (41) does not match SID
            // (42)."
            error = _sidDocument.Identifier.ToString().Equals(programmingFileIdentifier)
                 ? null
                 : "Programming file SID identifier (" + programmingFileIdentifier + ") does not match SID (" + _sidDocument.Identifier +
                          ").";
            return error == null;
        }

        #endregion

        #region Settings Interface

        private IParameterDescriptor GetDescriptor(string settingName)
        {
            var parameterName = new ParameterName(settingName);
            // The as-cast turns a descriptor of another kind into null, reported the same way as a
            // missing name.
            var descriptor = _sidDocument.ParameterDescriptors[parameterName] as IParameterDescriptor;
            if (descriptor == null)
            {
                throw new Exception("Setting descriptor not found: " + settingName);
            }
            return descriptor;
        }

        private IParameter GetSetting(IParameterDescriptor descriptor)
        {
            // A name the SID knows but the file lacks still throws here.
            var setting = _settingsFile.GetIParameter(descriptor.Name);
            if (setting == null)
            {
                throw new Exception("Setting not found: " + descriptor.Name.DisplayName);
            }
            return setting;
        }

        private void ValidateAndSetValue(IParameter setting, TextValue value)
        {
            // Anything that is not a basic parameter is refused.
            var basicSetting = setting as IBasicParameter;
            if (basicSetting == null)
            {
                throw new Exception("Setting is not a supported type: " + setting.Name.DisplayName);
            }

            if (!basicSetting.IsValidValue(value))
            {
                throw new Exception(String.Format("Value {0} is not valid for setting {1}.",
                                                  value, setting.Name.DisplayName));
            }

            basicSetting.WriteValue(value, null, null);
        }

        public void SetValue(string settingName, bool value)
        {
            // Invariant culture keeps the text independent of the machine's locale; a bool becomes
            // "True" or "False".
            ValidateAndSetValue(GetSetting(GetDescriptor(settingName)),
                                new TextValue(value.ToString(CultureInfo.InvariantCulture)));
        }

        public void SetValue(string settingName, short value)
        {
            ValidateAndSetValue(GetSetting(GetDescriptor(settingName)),
                                new TextValue(value.ToString(CultureInfo.InvariantCulture)));
        }

        public void SetValue(string settingName, int value)
        {
            ValidateAndSetValue(GetSetting(GetDescriptor(settingName)),
                                new TextValue(value.ToString(CultureInfo.InvariantCulture)));
        }

        public void SetValue(string settingName, byte value)
        {
            ValidateAndSetValue(GetSetting(GetDescriptor(settingName)),
                                new TextValue(value.ToString(CultureInfo.InvariantCulture)));
        }

        public void SetValue(string settingName, ushort value)
        {
            ValidateAndSetValue(GetSetting(GetDescriptor(settingName)),
                                new TextValue(value.ToString(CultureInfo.InvariantCulture)));
        }

        public void SetValue(string settingName, uint value)
        {
            ValidateAndSetValue(GetSetting(GetDescriptor(settingName)),
                                new TextValue(value.ToString(CultureInfo.InvariantCulture)));
        }

        public void SetValue(string settingName, float value)
        {
            // Example: 0.1f becomes "0.1", the shortest text that parses back to the same float.
            ValidateAndSetValue(GetSetting(GetDescriptor(settingName)),
                                new TextValue(value.ToString(RoundTripFormat, CultureInfo.InvariantCulture)));
        }

        public void SetValue(string settingName, decimal value)
        {
            // Decimal keeps its scale, so 1.50m is written as "1.50".
            ValidateAndSetValue(GetSetting(GetDescriptor(settingName)),
                                new TextValue(value.ToString(CultureInfo.InvariantCulture)));
        }

        public void SetValue(string settingName, DateTime value)
        {
            // The invariant culture writes month before day, with a 24-hour time.
            ValidateAndSetValue(GetSetting(GetDescriptor(settingName)),
                                new TextValue(value.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Sets a setting value which is expected to be a STRING value.
        /// </summary>
        public void SetStringValue(string settingName, string value)
        {
            // The text goes in unchanged; the setting's validation decides whether it fits.
            ValidateAndSetValue(GetSetting(GetDescriptor(settingName)),
                                new TextValue(value));
        }

        /// <summary>
        /// Sets a setting value which is expected to be an ENUMERATED value.
        /// </summary>
        public void SetEnumeratedValue(string settingName, string value)
        {
            // Same path as SetStringValue; acceptance is left to the setting's validation.
            ValidateAndSetValue(GetSetting(GetDescriptor(settingName)),
                                new TextValue(value));
        }

        /// <summary>
        /// Seeds the value pairs list with the current values from all settings and lookup tables.
        /// </summary>
        private void AddSettings(ICollection<AddressValuePair> addressValuePairs, bool isLittleEndian)
        {
            // Each parameter is tested as basic, then array, then lookup table; one that matches
            // none adds nothing.
            foreach (var param in _settingsFile)
            {
                if (param is IBasicParameter)
                {
                    AddBasicParameter((IBasicParameter)param, addressValuePairs, isLittleEndian);
                }
                else if (param is IArrayParameter)
                {
                    AddArrayParameter((IArrayParameter)param, addressValuePairs, isLittleEndian);
                }
                else if (param is LookupTableParameter)
                {
                    AddLookupTableParameter((LookupTableParameter)param, addressValuePairs, isLittleEndian);
                }
            }
        }

        private void AddBasicParameter(IBasicParameter parameter, ICollection<AddressValuePair> addressValuePairs, bool isLittleEndian)
        {
            // Derived parameters add no pair.
            if (parameter.Descriptor.IsDerived)
            {
                return;
            }

            if (!parameter.Descriptor.Address.HasValue)
            {
                System.Diagnostics.Trace.WriteLine("No address for " + parameter.Name + " in SID.", "Settings.GetMergeEnumerator Error");
                return;
            }

            // A new stream per parameter, so the bytes start at the parameter's own address.
            var memoryDataStream = new MemoryDataStream(isLittleEndian, true);

            // Convert objects into bytes
            parameter.Descriptor.DataTypeDescriptor.WriteValueToStream(parameter.TextValue, memoryDataStream);
            
            // Add address-to-value mappings
            addressValuePairs.Add(new AddressValuePair(parameter.Descriptor.Address.Value, memoryDataStream.EncodedData));
        }

        private void AddLookupTableParameter(LookupTableParameter lookupTableParam, ICollection<AddressValuePair> addressValuePairs, bool isLittleEndian)
        {
            foreach (var arrayParameter in lookupTableParam.Value.Arrays)
            {
                // Only arrays whose descriptor is marked as a setting are written.
                if (arrayParameter.Descriptor.IsSetting)
                {
                    AddArrayParameter(arrayParameter, addressValuePairs, isLittleEndian);
                }
            }
        }

        private void AddArrayParameter(IArrayParameter arrayParam, ICollection<AddressValuePair> addressValuePairs, bool isLittleEndian)
        {
            if (!arrayParam.Descriptor.Address.HasValue)
            {
                System.Diagnostics.Trace.WriteLine("No address for " + arrayParam.Name + " in SID.", "Settings.GetMergeEnumerator Error");
                return;
            }

            var dataStream = new MemoryDataStream(isLittleEndian, true);

            var arrayDescriptor = (IArrayDescriptor)arrayParam.Descriptor.DataTypeDescriptor;
            // Each element is converted from user to device form and appended to one stream, so
            // the whole array becomes one pair. Example: three elements of two bytes each give six
            // bytes at the array's address.
            Array.ForEach(arrayParam.TextValue.Elements, value => arrayDescriptor.WriteValueToStream(
                arrayDescriptor.UserToDevice(value), 
                dataStream));

            // Add byte array for parameter to setting list
            addressValuePairs.Add(new AddressValuePair(arrayParam.Descriptor.Address.Value, dataStream.EncodedData));
        }

        // Holds the bytes of a param and its address
        public struct AddressValuePair
        {
            public uint Address;
            public byte[] Value;
            public AddressValuePair(uint address, byte[] value)
            {
                Address = address;
                Value = value;
            }
        }

        #endregion
    }
}
