// Stand-in for the outside settings file model (namespace Obtanix.Settings): the plain XML
// settings file ("Xml16", see the README) and the procedures that load it into a control and save a
// control's settings into it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Settings
{
    public class SettingsFile : ISettingsFile, IDisposable, IEnumerable<IParameter>
    {
        public SettingsFile(string filePath) { FilePath = filePath; }
        public SettingsFile(ISidDocument sidDocument, ICollection<GroupDescriptor> groups) { throw new NotImplementedException(); }
        public string FilePath { get; set; }
        public int Version { get { throw new NotImplementedException(); } }
        public static bool IsSupportedVersion(int version) { throw new NotImplementedException(); }
        public void Read() { throw new NotImplementedException(); }
        public bool IsCompatibleWith(ISidDocument sidDocument) { throw new NotImplementedException(); }
        public void Save(SaveFinishedDelegate saveFinished, SaveFailedDelegate saveFailed, ISynchronizeInvoke synchronizeObject) { throw new NotImplementedException(); }
        public IParameter GetIParameter(ParameterName paramName) { throw new NotImplementedException(); }
        public IParameter AddSetting(ParameterDescriptor descriptor, TextValue value) { throw new NotImplementedException(); }
        public IParameter AddSetting(LookupTableDescriptor tableDescriptor, TextValue outputValue, IList<TextValue> indexValues) { throw new NotImplementedException(); }
        public void RemoveSetting(ParameterName name) { throw new NotImplementedException(); }
        public string[] GetSettingNameDifferences(SettingsFile other) { throw new NotImplementedException(); }
        public string[] GetParameterValueDifferences(SettingsFile other) { throw new NotImplementedException(); }
        public void Dispose() { }
        public IEnumerator<IParameter> GetEnumerator() { throw new NotImplementedException(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class LoadSettingsProcedure : IDisposable
    {
        public LoadSettingsProcedure(SettingsFile settingsFile, IParameterDocument parameterDocument, ISynchronizeInvoke synchronizeObject,
            Action finished, Action<string> failed, object preserveSettings, object settingsFilter, bool resetAfterLoad, bool saveAfterLoad)
        { throw new NotImplementedException(); }
        public event Action<SettingsFile> WaitingForPreloadMessageAcknowledge;
        public event Action<string> SpecificationMismatch;
        public event Action<string> ShutdownWarning;
        public bool IsResetting { get { throw new NotImplementedException(); } }
        public void Start() { throw new NotImplementedException(); }
        public void ContinueLoadWithPreloadMessage() { throw new NotImplementedException(); }
        public void ContinueLoadWithSpecificationMismatch(object settingsFilter) { throw new NotImplementedException(); }
        public void ContinueLoadWithShutdown() { throw new NotImplementedException(); }
        public void Dispose() { }
    }

    public class SaveSettingsProcedure : IDisposable
    {
        public SaveSettingsProcedure(IParameterDocument parameterDocument, SettingsFile settingsFile, bool includeReadOnly, bool partial,
            Action finished, Action<string> failed)
        { throw new NotImplementedException(); }
        public event Action<IParameterDocument> ReadyForGroups;
        public event Action ReadyForNotes;
        public void Start() { throw new NotImplementedException(); }
        public void ContinueSaveWithGroups(ICollection<GroupDescriptor> groups) { throw new NotImplementedException(); }
        public void ContinueSaveWithNotes(string notes, ISynchronizeInvoke synchronizeObject) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
