// Stand-in for the outside settings file model (namespace Obtanix.Settings): the plain XML
// settings file ("Xml16", see the README) and the procedures that load it into a control and save a
// control's settings into it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Settings
{
    /// <summary>
    /// A settings file: the values of settings by group, with the SID specification and identifier
    /// they were made for, notes and a preload message. Values read from a file stay text until a
    /// SID is known; then each becomes a setting parameter of that SID.
    /// </summary>
    public class SettingsFile : ISettingsFile, IDisposable, IEnumerable<IParameter>
    {
        internal const int SupportedVersion = 16;

        private class Entry
        {
            internal string Group;
            internal ParameterName Name;
            internal string Text;
            internal IParameter Parameter;
        }

        private readonly List<Entry> _entries = new List<Entry>();
        private ISidDocument _sid;

        public SettingsFile(string filePath)
        {
            FilePath = filePath;
            Version = SupportedVersion;
        }

        /// <summary>A new file holding the settings of the groups at their SID defaults.</summary>
        public SettingsFile(ISidDocument sidDocument, ICollection<GroupDescriptor> groups)
        {
            Version = SupportedVersion;
            UseSid(sidDocument);
            foreach (object descriptor in SettingDescriptors(sidDocument, groups))
            {
                var table = descriptor as LookupTableDescriptor;
                if (table != null)
                {
                    Put(table.Group, ParameterBuilder.CreateLookupTableParameter(table, this));
                }
                else
                {
                    AddSetting((ParameterDescriptor)descriptor, null);
                }
            }
        }

        public string FilePath { get; set; }
        public int Version { get; private set; }
        internal string Specification { get; private set; }
        internal string Identifier { get; private set; }
        internal string Notes { get; set; }
        internal string PreloadMessage { get; private set; }

        public static bool IsSupportedVersion(int version)
        {
            return version == SupportedVersion;
        }

        /// <summary>Reads the file; throws when it is not a settings file.</summary>
        public void Read()
        {
            var document = new XmlDocument();
            document.Load(FilePath);
            XmlElement root = document.DocumentElement;
            if (root.Name != "Settings")
            {
                throw new FormatException("Not a settings file: " + FilePath);
            }
            int version;
            Version = int.TryParse(root.GetAttribute("Version"), NumberStyles.Integer, CultureInfo.InvariantCulture, out version) ? version : 0;
            Specification = root.GetAttribute("Specification");
            Identifier = root.GetAttribute("Identifier");
            Notes = root.GetAttribute("Notes");
            PreloadMessage = root.GetAttribute("PreloadMessage");
            _sid = null;
            _entries.Clear();
            foreach (XmlElement group in root.SelectNodes("Group"))
            {
                foreach (XmlElement setting in group.SelectNodes("Setting"))
                {
                    _entries.Add(new Entry { Group = group.GetAttribute("Name"), Name = new ParameterName(setting.GetAttribute("Name")),
                        Text = setting.InnerText });
                }
            }
        }

        /// <summary>True when the file is for the SID's specification and every value is a setting of it.</summary>
        public bool IsCompatibleWith(ISidDocument sidDocument)
        {
            return Associate(sidDocument).Length == 0 && Specification == sidDocument.Specification;
        }

        /// <summary>Takes the values as settings of the SID; returns the names that the SID has no
        /// setting for, or whose value that setting does not take (these stay text).</summary>
        internal string[] Associate(ISidDocument sid)
        {
            _sid = sid;
            var misfits = new List<string>();
            foreach (Entry entry in _entries)
            {
                entry.Text = TextOf(entry);
                entry.Parameter = null;
                try
                {
                    entry.Parameter = Build(entry.Name, entry.Text);
                }
                catch (FormatException)
                {
                }
                if (entry.Parameter == null)
                {
                    misfits.Add(entry.Name.DisplayName);
                }
            }
            return misfits.ToArray();
        }

        internal void UseSid(ISidDocument sid)
        {
            _sid = sid;
            Specification = sid.Specification;
            Identifier = sid.Identifier.ToString();
        }

        public void Save(SaveFinishedDelegate saveFinished, SaveFailedDelegate saveFailed, ISynchronizeInvoke synchronizeObject)
        {
            try
            {
                var document = new XmlDocument();
                XmlElement root = (XmlElement)document.AppendChild(document.CreateElement("Settings"));
                root.SetAttribute("Version", SupportedVersion.ToString(CultureInfo.InvariantCulture));
                root.SetAttribute("Specification", Specification ?? string.Empty);
                root.SetAttribute("Identifier", Identifier ?? string.Empty);
                root.SetAttribute("Notes", Notes ?? string.Empty);
                if (!string.IsNullOrEmpty(PreloadMessage))
                {
                    root.SetAttribute("PreloadMessage", PreloadMessage);
                }
                foreach (Entry entry in _entries)
                {
                    XmlElement group = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(g => g.GetAttribute("Name") == entry.Group);
                    if (group == null)
                    {
                        group = (XmlElement)root.AppendChild(document.CreateElement("Group"));
                        group.SetAttribute("Name", entry.Group);
                    }
                    XmlElement setting = (XmlElement)group.AppendChild(document.CreateElement("Setting"));
                    setting.SetAttribute("Name", entry.Name.EscapedName);
                    string text = TextOf(entry);
                    if (text.Length > 0)
                    {
                        setting.InnerText = text;
                    }
                }
                document.Save(FilePath);
            }
            catch (Exception e)
            {
                Bench.Post(synchronizeObject, () => saveFailed(e.Message));
                return;
            }
            Bench.Post(synchronizeObject, () => saveFinished());
        }

        public IParameter GetIParameter(ParameterName paramName)
        {
            Entry entry = Find(paramName);
            return entry == null ? null : entry.Parameter;
        }

        public IParameter AddSetting(ParameterDescriptor descriptor, TextValue value)
        {
            return Put(descriptor.Group, ParameterBuilder.CreateSettingParameter(descriptor, this, value));
        }

        public IParameter AddSetting(LookupTableDescriptor tableDescriptor, TextValue outputValue, IList<TextValue> indexValues)
        {
            return Put(tableDescriptor.Group, ParameterBuilder.CreateLookupTableParameter(tableDescriptor, this, outputValue, indexValues));
        }

        public void RemoveSetting(ParameterName name)
        {
            _entries.RemoveAll(e => e.Name.Equals(name));
        }

        /// <summary>The names this file holds and the other does not.</summary>
        public string[] GetSettingNameDifferences(SettingsFile other)
        {
            return _entries.Select(e => e.Name.DisplayName).Except(other._entries.Select(e => e.Name.DisplayName)).ToArray();
        }

        /// <summary>The names both files hold with different values; a derived value that follows its
        /// base is compared through the base. A file read without a SID first takes the other's, so
        /// that both give their values in the same form.</summary>
        public string[] GetParameterValueDifferences(SettingsFile other)
        {
            if (_sid == null && other._sid != null)
            {
                Associate(other._sid);
            }
            return _entries.Where(e => !FollowsItsBase(e.Parameter)
                && other._entries.Any(o => o.Name.Equals(e.Name) && TextOf(o) != TextOf(e))).Select(e => e.Name.DisplayName).ToArray();
        }

        /// <summary>True for a derived value whose base the file holds too: the value the control
        /// computes from that base counts, not the text kept for it.</summary>
        internal bool FollowsItsBase(IParameter setting)
        {
            var basic = setting as IBasicParameter;
            return basic != null && basic.Descriptor.ExpressionDescriptor != null
                && GetIParameter(basic.Descriptor.ExpressionDescriptor.ParameterName) != null;
        }

        public void Dispose()
        {
            _entries.Clear();
        }

        /// <summary>The settings that are parameters of the SID.</summary>
        public IEnumerator<IParameter> GetEnumerator()
        {
            return _entries.Where(e => e.Parameter != null).Select(e => e.Parameter).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>The parameter and table descriptors of the groups that are settings.</summary>
        internal static IEnumerable<object> SettingDescriptors(ISidDocument sid, IEnumerable<GroupDescriptor> groups)
        {
            foreach (GroupDescriptor group in groups)
            {
                foreach (ParameterName name in group.ParameterNames)
                {
                    ParameterDescriptor descriptor = sid.ParameterDescriptors[name];
                    LookupTableDescriptor table = Table(sid, name);
                    if (descriptor != null && descriptor.IsSetting)
                    {
                        yield return descriptor;
                    }
                    else if (table != null && table.IsSetting)
                    {
                        yield return table;
                    }
                }
            }
        }

        private static LookupTableDescriptor Table(ISidDocument sid, ParameterName name)
        {
            var document = sid as SidDocument;
            LookupTableDescriptor table;
            return document != null && document.Tables.TryGetValue(name, out table) ? table : null;
        }

        /// <summary>The setting of the SID for the text: a table is its index arrays, then its output
        /// array, separated by ';'. Null when the SID has no such setting.</summary>
        private IParameter Build(ParameterName name, string text)
        {
            ParameterDescriptor descriptor = _sid.ParameterDescriptors[name];
            if (descriptor != null && descriptor.IsSetting)
            {
                return ParameterBuilder.CreateSettingParameter(descriptor, this, new TextValue(text));
            }
            LookupTableDescriptor table = Table(_sid, name);
            if (table == null || !table.IsSetting)
            {
                return null;
            }
            string[] arrays = text.Split(';');
            return ParameterBuilder.CreateLookupTableParameter(table, this, new TextValue(arrays[arrays.Length - 1]),
                arrays.Take(arrays.Length - 1).Select(a => new TextValue(a)).ToList());
        }

        private static string TextOf(Entry entry)
        {
            var table = entry.Parameter as LookupTableParameter;
            if (table != null)
            {
                return string.Join(";", table.Value.Arrays.Select(a => a.TextValue.ToString()).ToArray());
            }
            var array = entry.Parameter as IArrayParameter;
            if (array != null)
            {
                return array.TextValue.ToString();
            }
            var basic = entry.Parameter as IBasicParameter;
            return basic != null ? basic.TextValue.ToString() : entry.Text;
        }

        private Entry Find(ParameterName name)
        {
            return _entries.FirstOrDefault(e => e.Name.Equals(name));
        }

        private IParameter Put(string group, IParameter parameter)
        {
            Entry entry = Find(parameter.Name);
            if (entry == null)
            {
                entry = new Entry { Name = parameter.Name };
                _entries.Add(entry);
            }
            entry.Group = group;
            entry.Parameter = parameter;
            return parameter;
        }
    }

    /// <summary>
    /// Loads a settings file into a control: read the file, show its preload message, report a
    /// specification mismatch, warn of the shutdown, write the values, save them to nonvolatile
    /// memory and reset the control. Each step runs through the synchronizing object; any error
    /// ends the load through failed.
    /// </summary>
    public class LoadSettingsProcedure : IDisposable
    {
        private readonly SettingsFile _file;
        private readonly IParameterDocument _document;
        private readonly ISynchronizeInvoke _synchronizeObject;
        private readonly Action _finished;
        private readonly Action<string> _failed;
        private readonly bool _resetAfterLoad;
        private readonly bool _saveAfterLoad;
        private bool _disposed;

        public LoadSettingsProcedure(SettingsFile settingsFile, IParameterDocument parameterDocument, ISynchronizeInvoke synchronizeObject,
            Action finished, Action<string> failed, object preserveSettings, object settingsFilter, bool resetAfterLoad, bool saveAfterLoad)
        {
            _file = settingsFile;
            _document = parameterDocument;
            _synchronizeObject = synchronizeObject;
            _finished = finished;
            _failed = failed;
            _resetAfterLoad = resetAfterLoad;
            _saveAfterLoad = saveAfterLoad;
        }

        public event Action<SettingsFile> WaitingForPreloadMessageAcknowledge;
        public event Action<string> SpecificationMismatch;
        public event Action<string> ShutdownWarning;

        public bool IsResetting { get; private set; }

        public void Start()
        {
            Step(() =>
            {
                _file.Read();
                if (!SettingsFile.IsSupportedVersion(_file.Version))
                {
                    throw new FormatException("Settings file version " + _file.Version + " is not supported.");
                }
                if (string.IsNullOrEmpty(_file.PreloadMessage))
                {
                    CheckSpecification();
                }
                else
                {
                    WaitingForPreloadMessageAcknowledge(_file);
                }
            });
        }

        public void ContinueLoadWithPreloadMessage()
        {
            Step(CheckSpecification);
        }

        public void ContinueLoadWithSpecificationMismatch(object settingsFilter)
        {
            Step(WarnOfShutdown);
        }

        public void ContinueLoadWithShutdown()
        {
            Step(Write);
        }

        public void Dispose()
        {
            _disposed = true;
        }

        private void CheckSpecification()
        {
            ISidDocument sid = _document.SidDocument;
            string[] misfits = _file.Associate(sid);
            string mismatch = _file.Specification == sid.Specification ? string.Empty
                : string.Format("The settings file is for the SID specification {0}, the control's is {1}. ", _file.Specification, sid.Specification);
            if (misfits.Length > 0)
            {
                mismatch += "The control has no setting that takes the value of " + string.Join(", ", misfits) + ".";
            }
            if (mismatch.Length == 0)
            {
                WarnOfShutdown();
            }
            else
            {
                SpecificationMismatch(mismatch.Trim());
            }
        }

        private void WarnOfShutdown()
        {
            ShutdownWarning("The control stops running while the settings load.");
        }

        /// <summary>Writes the settings that fit the control; a derived value that follows its base is
        /// left to the base.</summary>
        private void Write()
        {
            var parameters = new OrderedDictionary();
            var arrays = new OrderedDictionary();
            var tables = new OrderedDictionary();
            foreach (IParameter setting in _file)
            {
                if (_file.FollowsItsBase(setting))
                {
                    continue;
                }
                (setting is LookupTableParameter ? tables : setting is IArrayParameter ? arrays : parameters).Add(setting.Name, setting);
            }
            var writer = new DeviceSettings(_document, parameters, arrays, tables, new OrderedDictionary(), new OrderedDictionary(),
                _document.SidDocument, null) { File = _file, ExpectSaveValuesAfterSettingsLoad = _saveAfterLoad };
            var refused = new List<string>();
            while (writer.WriteNextSetting((result, name) =>
            {
                if (result == WriteSettingResult.Failure) refused.Add(name.DisplayName);
            }))
            {
            }
            if (refused.Count > 0)
            {
                _failed("The control refused the values of " + string.Join(", ", refused) + ".");
                return;
            }
            string saveFailure = null;
            if (_saveAfterLoad)
            {
                _document.Save(() => { }, failure => saveFailure = failure, null);
            }
            if (saveFailure != null)
            {
                _failed(saveFailure);
                return;
            }
            if (_resetAfterLoad)
            {
                IsResetting = true;
                ((BenchSession)_document.Session).Restart();
                IsResetting = false;
            }
            _finished();
        }

        /// <summary>Runs one step through the synchronizing object, unless the load is disposed; an
        /// error in the step fails the load.</summary>
        private void Step(Action step)
        {
            Bench.Step(_synchronizeObject, () => _disposed, _failed, step);
        }
    }

    /// <summary>
    /// Saves a control's settings into a settings file: ask for the groups (none = all), ask for the
    /// notes, read the settings of those groups from the control and write the file.
    /// </summary>
    public class SaveSettingsProcedure : IDisposable
    {
        private readonly IParameterDocument _document;
        private readonly SettingsFile _file;
        private readonly Action _finished;
        private readonly Action<string> _failed;
        private ICollection<GroupDescriptor> _groups;
        private bool _disposed;

        public SaveSettingsProcedure(IParameterDocument parameterDocument, SettingsFile settingsFile, bool includeReadOnly, bool partial,
            Action finished, Action<string> failed)
        {
            _document = parameterDocument;
            _file = settingsFile;
            _finished = finished;
            _failed = failed;
        }

        public event Action<IParameterDocument> ReadyForGroups;
        public event Action ReadyForNotes;

        public void Start()
        {
            ReadyForGroups(_document);
        }

        public void ContinueSaveWithGroups(ICollection<GroupDescriptor> groups)
        {
            if (_disposed)
            {
                return;
            }
            _groups = groups == null || groups.Count == 0 ? _document.SidDocument.GroupDescriptors.Values : groups;
            ReadyForNotes();
        }

        public void ContinueSaveWithNotes(string notes, ISynchronizeInvoke synchronizeObject)
        {
            Bench.Step(synchronizeObject, () => _disposed, _failed, () => Save(notes, synchronizeObject));
        }

        public void Dispose()
        {
            _disposed = true;
        }

        private void Save(string notes, ISynchronizeInvoke synchronizeObject)
        {
            ISidDocument sid = _document.SidDocument;
            _file.UseSid(sid);
            _file.Notes = notes;
            var parameters = new ArrayList();
            var arrays = new ArrayList();
            var tables = new ArrayList();
            foreach (object descriptor in SettingsFile.SettingDescriptors(sid, _groups))
            {
                var table = descriptor as LookupTableDescriptor;
                var parameter = descriptor as ParameterDescriptor;
                if (table != null)
                {
                    tables.Add(_document.GetTableParameter(table.Name));
                }
                else if (parameter.IsArray)
                {
                    arrays.Add(_document.GetArrayParameter(parameter.Name));
                }
                else
                {
                    parameters.Add(_document.Parameter(parameter.Name));
                }
            }
            var saver = new SettingsSaver(parameters, arrays, tables, new ArrayList(), new ArrayList(), _document.Session, null) { File = _file };
            var unread = new List<string>();
            while (saver.SaveNextSetting((saved, name) =>
            {
                if (!saved) unread.Add(name.DisplayName);
            }))
            {
            }
            if (unread.Count > 0)
            {
                _failed("The control did not give the values of " + string.Join(", ", unread) + ".");
                return;
            }
            _file.Save(() => _finished(), failure => _failed(failure), synchronizeObject);
        }
    }
}
