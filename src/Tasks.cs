using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;

using Obtanix.Utility;
using Obtanix.ToolKit;
using System.Diagnostics;

using Obtanix.Sid;
using Obtanix.SidBuilder;
using Obtanix.Sid.Descriptors;
using Obtanix.DataAccess;
using Obtanix.Xcp;
using Obtanix.Tcp;
using Obtanix.ToolKit.Tool;
using Obtanix.ToolKit.ToolSpecification;
using System.Xml;
using Obtanix.ToolKit.SidSelection;
using Obtanix.Servlink;
using Obtanix.Settings;
using Obtanix.Automation.Logging;

[assembly:AssemblyVersionAttribute("4.7.273.3")]

namespace Obtanix.Automation
{
    /// <summary>
    /// automation Tasks
    /// </summary>
    public static class Tasks
	{
        /// <summary>
        /// Returns an object representing the Controller Area Network
        /// (CAN) that has a display name matching the specified adapter name
        /// and baud rate. Creates this object if it does not already exist. If 
        /// there is already a CAN network object for this display name, the 
        /// baud rate of the existing object is updated with the given baud rate. 
        /// 
        /// Use <see cref="CanNetwork.CreateSession"/> to create sessions with 
        /// the connected devices.
        /// </summary>
        /// <param name="adapterName">CAN adapter name e.g. kvaser0, usbcan0</param>
        /// <param name="baudRate">the baud rate on which the control is controlling</param>
        /// <returns>The newly created <see cref="CanNetwork"/></returns>
        /// <exception cref="Obtanix.ServlinkNet.TimeoutException">Network could not connect.</exception>
        public static CanNetwork CreateCanNetwork(string adapterName, CanBaudRate baudRate)
        {
            return new CanNetwork(adapterName, baudRate, ServiceProvider.Singleton);
        }

        /// <summary>
        /// Returns an object representing the serial network with the specified port name
        /// and baud rate. Creates this object if it does not already exist. If 
        /// there is already a serial network object for this port name, the 
        /// baud rate of the existing object is updated with the given baud rate. 
        /// 
        /// Use <see cref="SerialNetwork.CreateSession"/> to create sessions with 
        /// the connected devices.
        /// </summary>
        /// <param name="portName">name of the network e.g. com1</param>
        /// <param name="baudRate">the baud rate on which the control is controlling</param>
        /// <returns>the newly created <see cref="Obtanix.Automation.SerialNetwork"/>></returns>
        /// <exception cref="Obtanix.ServlinkNet.TimeoutException">Network could not connect.</exception>
        public static SerialNetwork CreateSerialNetwork(string portName, SerialBaudRate baudRate)
        {
            return new SerialNetwork(portName, baudRate, ServiceProvider.Singleton);
        }

        /// <summary>
        /// returns an Ip network using the name 'Ip'.
        /// </summary>
        /// <returns>the newly created <see cref="Obtanix.Automation.IpNetwork"/>></returns>
        public static IpNetwork CreateIpNetwork()
        {
            return new IpNetwork(ServiceProvider.Singleton);
        }


        /// <summary>
        /// This method is deprecated and will be removed in a future version.
        /// </summary>
        /// <param name="networkName"></param>
        /// <param name="deviceId"></param>
        /// <param name="sidLocation"></param>
        /// <param name="password"></param>
        /// <param name="securityLevel"></param>
        /// <returns>the newly created session</returns>
        [Obsolete("This method is deprecated and will be removed in a future version.")]
        public static Session CreateSession(string networkName, string deviceId, string sidLocation, string password, int securityLevel)
        {
            // The network is created here and handed to the session, so its lifetime is tied to
            // the session through the Disposed callback below.
            SerialNetwork network = CreateSerialNetwork(networkName, SerialBaudRate.AutoDetection);
            try
            {
                Session session = network.CreateServlinkSession(sidLocation, password, securityLevel);
                // Disposing the session also disposes the serial network it was created on;
                // callers only need to dispose the returned session.
                session.Disposed = delegate(Session s)
                {
                    network.Dispose();
                };
                return session;
            }
            catch
            {
                // If session creation fails nothing else holds the network, so it is disposed
                // before the exception is rethrown unchanged.
                network.Dispose();
                throw;
            }
		}


        /// <summary>
        /// This method is deprecated and will be removed in a future version.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="networkName"></param>
        /// <param name="deviceId"></param>
        /// <param name="sidPath"></param>
        /// <param name="strictCompatibility"></param>
        /// <param name="password"></param>
        /// <param name="securityLevel"></param>
        [Obsolete("This method is deprecated and will be removed in a future version.")]
        public static void LoadSettings( string filePath, string networkName, string deviceId, string sidPath, bool strictCompatibility, string password, int securityLevel)
        {
            // Disposing the session also disposes its serial network through the Disposed callback
            // set in CreateSession.
            using (Session session = CreateSession(networkName, deviceId, sidPath, password, securityLevel))
            {
                session.LoadSettings(filePath, strictCompatibility);
                // The session records failures in its Exception property rather than throwing, so
                // the stored exception is rethrown here to reach the caller.
                if (session.Exception != null)
                {
                    throw session.Exception;
                }
            }
        }

        /// <summary>
        /// This method is deprecated and will be removed in a future version.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="networkName"></param>
        /// <param name="deviceId"></param>
        /// <param name="sidPath"></param>
        /// <param name="settingsGroupNames"></param>
        /// <param name="password"></param>
        /// <param name="securityLevel"></param>
        /// <param name="notes"></param>
        [Obsolete("This method is deprecated and will be removed in a future version.")]
        public static void SaveSettings( string filePath, string networkName, string deviceId, string sidPath, string[] settingsGroupNames, string password, int securityLevel, string notes)
        {
            using (Session session = CreateSession(networkName, deviceId, sidPath, password, securityLevel))
            {
                // Failures are reported through session.Exception, checked below, not by this call
                // throwing.
                session.SaveSettings(filePath, settingsGroupNames, notes);
                if (session.Exception != null)
                {
                    throw session.Exception;
                }
            }
        }


        /// <summary>
        /// This method is deprecated and will be removed in a future version.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="networkName"></param>
        /// <param name="deviceId"></param>
        /// <param name="securityPasswordProvider"></param>
        [Obsolete("This method is deprecated and will be removed in a future version.")]
        public static void LoadApplication(string filePath, string networkName, string deviceId, ISecurityPasswordProvider securityPasswordProvider)
        {
			using(SerialNetwork network = CreateSerialNetwork(networkName, SerialBaudRate.AutoDetection))
			{
				network.ProgramDeviceServlink(filePath, securityPasswordProvider, null);
			}
        }

        /// <summary>
        /// This method is deprecated and will be removed in a future version.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="networkName"></param>
        /// <param name="deviceId"></param>
        /// <param name="sidPath"></param>
        /// <param name="settingsGroupNames"></param>
        /// <param name="password"></param>
        /// <param name="securityLevel"></param>
        /// <returns>True if the settings match the device</returns>
        [Obsolete("This method is deprecated and will be removed in a future version.")]
        public static bool DeviceSettingsMatch(string filePath, string networkName, string deviceId, string sidPath,
                                               string[]  settingsGroupNames, string password, int securityLevel)
        {
            using (Session session = CreateSession(networkName, deviceId, sidPath, password, securityLevel))
            {
                // The result is only returned when no exception was recorded; a recorded exception
                // takes precedence over a false result.
                bool retVal = session.DeviceSettingsMatch(filePath, settingsGroupNames);
                if (session.Exception != null)
                {
                    throw session.Exception;
                }

                return retVal;
            }
        }


        /// <summary>
        /// This method is deprecated and will be removed in a future version.
        /// </summary>
        /// <param name="toolPath">location of the tool</param>
        /// <returns>tool's specification as an XmlDocument</returns>
        [Obsolete("This method is deprecated and will be removed in a future version.")]
        public static XmlDocument CreateToolSpecification(string toolPath)
        {
            // The file stream is handed to the generator and is not disposed here.
            Stream toolStream = new FileStream(toolPath, FileMode.Open, FileAccess.Read);
            ToolSpecificationGenerator generator = new ToolSpecificationGenerator(toolStream, toolPath);

            generator.Generate();

            return generator.ToolSpecification;
        }

        #region Build SID

        /// <summary>
        /// Builds a SID using the specified project.  Warnings are logged to the Trace object.
        /// </summary>
        /// <param name="projectFilePath">file name for the SID project</param>
        /// <param name="objectFilePath">the object file name with full path</param>
        /// <param name="saveProjectChanges">
        /// True if you want to save project to disc in event of changes, false otherwise.
        /// </param>
        /// <returns>
        /// Returns a copy of the Trace's list of warnings or an empty list if there were none.
        /// </returns>
        public static ICollection<string> BuildSid(string projectFilePath, string objectFilePath, bool saveProjectChanges)
        {
            // Filled by SidProjectDocument.Create; it stays empty when no warnings are produced.
            List<string> warnings = new List<string>();
            
            try
            {
                SidProjectDocument sidProjectDocument = SidProjectDocument.Create(projectFilePath, objectFilePath, warnings);
                // A project changed by the object file is only written to the SID after it is
                // saved, either automatically or by the user.
                if (sidProjectDocument.HasChanged)
                {
                    if (saveProjectChanges)
                    {
                        sidProjectDocument.Save();
                    }
                    else
                    {
                        // Thrown inside the try, so the caller sees it wrapped by the catch below
                        // with both file paths in the message.
                        throw new Exception("The object file caused changes to the SID project that need to" +
                                            " be reviewed and saved before a SID is built.  Open and save the project" +
                                            " manually.");
                    }
                }
                sidProjectDocument.WriteToSidFile();
                // A read-only wrapper, so callers cannot alter the collected warnings.
                return warnings.AsReadOnly();
            }
            catch (Exception e)
            {
                // Every failure, including the unsaved-changes case, is rewrapped with both paths;
                // the original exception is kept as the inner exception.
                throw new Exception(string.Format(
                        "Failed to create SID using projectFile={0}; objectFile={1}.  {2}", 
                        projectFilePath, objectFilePath, e.Message), e);
            }
        }

        #endregion

        #region Settings

        /// <summary>
        /// Creates an object model responsible for reading, writing, and creating 
        /// a settings file which is not associated with any particular installation of 
        /// PC Service Tool. This object model will be based on the the SID residing at 
        /// the specified path.
        /// </summary>
        /// <param name="sidSpecification">SID specification of the SID file specified by <paramref name="sidFilePath"/></param>
        /// <param name="sidFilePath">The absolute path to the SID file that will be used to
        /// determine what parameters are available for reading and writing.</param>
        /// <returns>the Object model that was created</returns>
        public static Obtanix.Automation.Settings CreateSettings(string sidSpecification, string sidFilePath)
        {
            // An empty group list yields a settings model with no groups selected.
            return CreateSettings(sidSpecification, sidFilePath, new string[0]);
        }

        /// <summary>
        /// Creates an object model responsible for reading and writing the
        /// specified group names in the settings file. This object model will be
        /// based on the SID residing at the specified path.
        /// </summary>
        /// <param name="sidSpecification">SID specification of the SID file 
        /// specified by <paramref name="sidFilePath"/></param>
        /// <param name="sidFilePath">The absolute path to the SID file that will be used to
        /// determine what parameters are available for reading and writing.
        /// </param>
        /// <param name="settingsGroupNames">
        /// Group names of the groups described in the aforementioned SID which 
        /// are to be read and written
        /// </param>
        /// <returns>the Object model that was created</returns>
        public static Obtanix.Automation.Settings CreateSettings(
            string sidSpecification, string sidFilePath, string[] settingsGroupNames)
        {
            ISidDocumentProvider provider = GetSidDocumentProvider(sidFilePath);
            // Only the first compatible document is used; any further matches are ignored.
            List<ISidDocument> documents = provider.GetFirstCompatibleSidDocuments(new string[]{sidSpecification});

            // Both null and an empty list mean no SID supports the specification.
            if (documents == null || documents.Count == 0)
            {
                throw new ArgumentException("No SID files that support the SID specification found");
            }

            List<GroupDescriptor> groupDescriptors = new List<GroupDescriptor>();

            // Group names with no matching descriptor are skipped silently, and duplicate names
            // add the same descriptor twice. Comparison is ordinal and case-sensitive.
            foreach (string groupName in settingsGroupNames)
            {
                foreach (GroupDescriptor groupDescriptor in documents[0].GroupDescriptors.Values)
                {
                    if (groupDescriptor.Name.Equals(groupName))
                    {
                        groupDescriptors.Add(groupDescriptor);
                        // Only the first descriptor with a matching name is taken for each
                        // requested group.
                        break;
                    }
                }
            }

            return new Obtanix.Automation.Settings(documents[0], groupDescriptors);
        }

        /// <summary>
        /// Determines whether a settings file is based on a SID file
        /// </summary>
        /// <param name="settingsFilePath">absolute path to the settings file</param>
        /// <param name="sidFilePath">absolute path to the SID file</param>
        /// <returns>whether a settings file is based on a SID file</returns>
        public static bool IsSettingsBasedOnSID(string settingsFilePath, string sidFilePath)
        {
            try
            {
                // Compatibility is judged only by whether the settings file can be opened against
                // this SID; any exception, including a missing file, yields false.
                using (SidDocument sidDocument = new SidDocument(sidFilePath))
                {
                    // The settings object is opened only as a test and disposed at once.
                    using (new Obtanix.Automation.Settings(settingsFilePath, sidDocument)) { return true; }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("AreCompatible error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens a settings file
        /// </summary>
        /// <param name="settingsFilePath">absolute path to the settings file</param>
        /// <param name="sidFilePath">absolute path to the SID file</param>
        /// <returns>a model describing a settings file</returns>
        public static Obtanix.Automation.Settings OpenSettings(string settingsFilePath, string sidFilePath)
        {
            // The SidDocument is created here and passed to the settings model, and it is not
            // disposed in this method.
            return new Obtanix.Automation.Settings(settingsFilePath, new SidDocument(sidFilePath));
        }
        #endregion

        #region Logging
        /// <summary>
        /// Starts the trace App related log
        /// This includes serial service logs. This method hooks up the service log
        /// only when the service library is activated.
        /// </summary>
        /// <param name="fullLogFileName"></param>
        public static void StartTraceLog(string fullLogFileName)
		{
			try
			{
                // FileMode.Create truncates an existing log. FileShare.Read lets other readers
                // open the file while it is being written.
                FileStream logFile = new FileStream(fullLogFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
			    Trace.Listeners.Add(new ToolKitDiagnosticTraceListener(logFile));
			}
			catch (System.IO.IOException)
			{
				// Only IOException is translated into this message; other exceptions, such as
				// access denied, pass through unchanged.
				throw new Exception("The trace log is already in use or there was an error creating the log. This automation instance will not write to the log.");
			}

			// Make sure those log goes to the file. 
			Trace.AutoFlush = true; 
		}

        #endregion

        /// <summary>
        /// Returns a sealed tool document for paths ending in ".wstool" (case-sensitive), otherwise
        /// a file store for the single given path.
        /// </summary>
        private static ISidDocumentProvider GetSidDocumentProvider(string sidFilePath)
        {
            // The file-existence check applies only to ".wstool" paths; other paths go straight to
            // SidFileStore.
            if (Path.HasExtension(sidFilePath) && Path.GetExtension(sidFilePath).Equals(".wstool"))
                if (File.Exists(sidFilePath))
                    return SealedToolDocument.Open(sidFilePath, Path.GetFileNameWithoutExtension(sidFilePath));
                else
                    throw new ArgumentException("Invalid file path");
            else
                return new SidFileStore(null, new string[] { sidFilePath });

        }
    }
}
