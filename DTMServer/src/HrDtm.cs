/*
 * Implements an FDT device type manager for a Modbus serial slave, registered as a COM class so a
 * frame application can create and drive it. The frame first calls Environment with its system tag
 * and container, then SetCommunication to send a connect request; the reply arrives later through
 * OnConnectResponse, which stores the communication reference on the shared Communicator. The
 * slave address and tag name live on that Communicator and are kept per system tag in the user
 * setting list Slaves: Environment reads that list and SetParameters rewrites it. Replies to the
 * frame are built by loading XML templates from the XML folder beside the assembly and filling in
 * attributes. Environment must run before the release, function and parameter methods, because
 * they use the stored tag and the event sink it sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using Jigfdt.COMInterop;
using Jigfdt.Fdt100;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.Win32;

namespace DTMServer
{
	/// <summary>
	/// The Guid here is the class id that every GetClassID overload below hands back, and
	/// RegisterFunction builds its registry paths from it.
	/// </summary>
	[Guid("1E1027E3-39B7-4164-84E6-842AA2216C75")]
	[ClassInterface(ClassInterfaceType.None)]
	[ProgId("DTMServer.HrDtm")]
	public class HrDtm : IHrDtmInterface, IDtm, IDtm2, IDtmInformation, IDtmInformation2, IDtmParameter, IDtmChannel, IFdtChannel, IFdtCommunicationEvents, IFdtCommunicationEvents2, UCOMIPersistStreamInit, UCOMIPersist, UCOMIPersistPropertyBag, IPersist, IPersistFile, IPersistPropertyBag, IPersistStreamInit, IDtmActiveXInformation
	{
		/// <summary>
		/// The directories come from the assembly's CodeBase URI turned into a local path and end
		/// in a backslash, so file names can be appended directly: an assembly in C:\dtm gives
		/// C:\dtm\, C:\dtm\XML\ and C:\dtm\Schemas\.
		/// </summary>
		public static readonly string BaseDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath)+"\\";
		public static readonly string XmlDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) + "\\XML\\";
		public static readonly string SchemaDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) + "\\Schemas\\";


		public Assembly Asm = Assembly.GetExecutingAssembly();
		public DeviceParameters DeviceParameters;
		private string _sysTag;
		private IDtmEvents _fdtEvent;

		/// <summary>
		/// Shared with DeviceParameters, which the constructor builds on it, so address, name and
		/// connection changes made here are seen there too.
		/// </summary>
		public readonly Communicator Communicator;

		/// <summary>
		/// The log file goes to the current user's desktop; the listener is constructed with each
		/// instance but only added to the process-wide Trace listeners by the first one.
		/// </summary>
		private readonly CustomTextWriterTraceListener _customTextWriterTraceListener = new CustomTextWriterTraceListener(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) + "\\Log.txt");

		/// <summary>
		/// Created on the first GetChannels call and reused afterwards.
		/// </summary>
		private FdtChannelCollection _Channels;


		/// <summary>
		/// Slave address 1 and the fixed name are defaults that Environment replaces when the
		/// settings hold an entry for the system tag.
		/// </summary>
		public HrDtm()
		{
			bool loggerExists = false;
			Communicator = new Communicator();
			Communicator.SlaveName = "MemoRail";
			Communicator.SlaveAdress = 1;
			// Trace.Listeners is shared by the whole process, so this check stops a second
			// instance from adding another logger and doubling every trace line.
			foreach (TraceListener listener in Trace.Listeners)
			{
				if (listener is CustomTextWriterTraceListener)
					loggerExists = true;
			}
			if(!loggerExists)
				Trace.Listeners.Add(_customTextWriterTraceListener);
			DeviceParameters = new DeviceParameters(Communicator);
		}

		//says this class is a : DTM
		private static Guid _dtmCategory = new Guid("036D1490-387B-11D4-86E1-00E0987270B9");
		// device type
		private static Guid _dtmDeviceCategory = new Guid("036D1491-387B-11D4-86E1-00E0987270B9");

		/// <summary>  
		/// Called when Regasm.exe is used to register assembly containing  
		/// the interfaces. 
		/// Registers all derived interfaces as supported interfaces in the  
		/// registry. 
		/// </summary>  
		/// <param name="t">Type to be registered</param>  
		[ComRegisterFunction()]
		public static void RegisterFunction(Type t)
		{
			// CreateSubKey also opens keys that already exist, so registering twice leaves the
			// same entries; the TypeLib key is then given a fixed type library id as its default
			// value.
			Registry.ClassesRoot.CreateSubKey("CLSID\\" + t.GUID.ToString("B") + "\\Implemented Categories\\" + _dtmCategory.ToString("B"));
			Registry.ClassesRoot.CreateSubKey("CLSID\\" + t.GUID.ToString("B") + "\\Implemented Categories\\" + _dtmDeviceCategory.ToString("B"));
			Registry.ClassesRoot.CreateSubKey("CLSID\\" + t.GUID.ToString("B") + "\\Programmable\\");
			Registry.ClassesRoot.CreateSubKey("CLSID\\" + t.GUID.ToString("B") + "\\TypeLib\\");
			Registry.ClassesRoot.CreateSubKey("CLSID\\" + t.GUID.ToString("B") + "\\VersionIndependentProgID\\");

			RegistryKey classVal = Registry.ClassesRoot.OpenSubKey("CLSID\\" + t.GUID.ToString("B"), true);
			if (classVal != null)
			{
				RegistryKey myRegKey = classVal.OpenSubKey("TypeLib", true);
				if (myRegKey != null)
				{
					myRegKey.SetValue(null, "{4fae74a3-c4b8-452f-a67f-b2c4d490fba9}");
				}
			}
		}

		/// <summary>  
		/// Called when Regasm.exe is used to unregister assembly containing  
		/// the interfaces. 
		/// Unregisters the codebase entry and interface information. 
		/// </summary>  
		/// <param name="t">Type to be unregistered</param>  
		[ComUnregisterFunction()]
		public static void UnregisterFunction(Type t)
		{
			// Only the two category keys are removed, and the false argument means missing keys
			// raise no error; the Programmable, TypeLib and VersionIndependentProgID keys stay.
			Registry.ClassesRoot.DeleteSubKey("CLSID\\" + t.GUID.ToString("B") + "\\Implemented Categories\\" + _dtmCategory.ToString("B"), false);
			Registry.ClassesRoot.DeleteSubKey("CLSID\\" + t.GUID.ToString("B") + "\\Implemented Categories\\" + _dtmDeviceCategory.ToString("B"), false);
		}
		#region DTM IMPLEMENTATION

		/// <summary>
		/// The container is cast to IDtmEvents, so a container without that interface throws
		/// InvalidCastException here and no tag is stored.
		/// </summary>
		public bool Environment(string systemTag, IFdtContainer container)
		{
			_sysTag = systemTag;
			_fdtEvent = (IDtmEvents) container;
			// The opened configuration is used only to log where the per-user settings file lives.
			Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
			Trace.TraceInformation("Local user config path: {0}", config.FilePath);
			if (Properties.Settings.Default.Slaves != null)
			{
				// Each entry has the form tag,address[,name]; for tag Dev1 the entry "Dev1,5,Pump"
				// sets address 5 and name Pump. A non-numeric address leaves the previous one, and
				// because the loop does not stop at a match, the last entry for a tag wins.
				foreach (string slave in Properties.Settings.Default.Slaves)
				{
					string[] values = slave.Split(new[] {','});
					if (values[0] == _sysTag)
					{
						int address = 0;
						if (int.TryParse(values[1], out address))
							Communicator.SlaveAdress = address;
						if (values.Length >= 3)
							Communicator.SlaveName = values[2];
					}
				}
			}
			return true;
		}

		public bool Environment2(string systemTag, IFdtContainer container, string frameInfo)
		{
			return Environment(systemTag, container);
		}

		public bool SetSystemGuiLabel(string systemGuiLabel)
		{
			return true;
		}

		public bool InitNew(string deviceType)
		{
			return true;
		}

		public bool Config(string userInfo)
		{
			return true;
		}

		/// <summary>
		/// Returns only whether the frame accepted the request; the connection counts as open once
		/// OnConnectResponse has stored the reference.
		/// </summary>
		public bool SetCommunication(IFdtCommunication communication)
		{
			Communicator.Communication = communication;
			XmlDocument xmlConnectRequest = new XmlDocument();
			xmlConnectRequest.Load(HrDtm.XmlDir + "XMLConnectRequest.xml");

			// The system tag and slave address are written into the template so the request names
			// this device and its Modbus address.
			XmlNode connReq = xmlConnectRequest.GetElementsByTagName("ConnectRequest")[0];
			connReq.Attributes["fdt:systemTag"].Value = _sysTag;

			XmlNode modbusSerialNode = xmlConnectRequest.GetElementsByTagName("mb:ModbusSerial")[0];
			modbusSerialNode.Attributes["slaveAddress"].InnerText = Communicator.SlaveAdress.ToString();


			XmlDocument xmlProtocol = new XmlDocument();
			xmlProtocol.LoadXml(Communicator.Communication.GetSupportedProtocols());
			// The bus category is taken from the first fdt:BusCategory element of the
			// supported-protocols document and passed on unchanged.
			XmlNode busCategoryNode = xmlProtocol.GetElementsByTagName("fdt:BusCategory")[0];
			string busCategory = busCategoryNode.Attributes["busCategory"].Value;

			return Communicator.Communication.ConnectRequest(this, Guid.NewGuid().ToString(), busCategory,
			                                                 xmlConnectRequest.InnerXml);
		}

		public bool PrepareToRelease()
		{
			_fdtEvent.OnPreparedToRelease(_sysTag);
			return true;
		}

		public bool PrepareToReleaseCommunication()
		{
			if (Communicator.CommunicationReference != null)
			{
				XmlDocument xmlDisconnectRequest = new XmlDocument();
				xmlDisconnectRequest.Load(HrDtm.XmlDir + "XMLDisconnectRequest.xml");

				XmlNode disconnectNode = xmlDisconnectRequest.GetElementsByTagName("DisconnectRequest")[0];
				disconnectNode.Attributes["communicationReference"].Value = Communicator.CommunicationReference;

				// After an accepted disconnect, OnDisconnectResponse notifies the frame.
				if (Communicator.Communication.DisconnectRequest(Guid.NewGuid().ToString(), xmlDisconnectRequest.InnerXml))
				{
					// Clearing the reference at once keeps ReleaseCommunication from sending a
					// second disconnect for the same connection.
					Communicator.CommunicationReference = null;
					return true;
				}
			}
			// The frame is notified here when no connection exists or the disconnect was refused.
			_fdtEvent.OnPreparedToReleaseCommunication(_sysTag);
			return true;
		}

		public bool ReleaseCommunication()
		{
			// Without a reference no request is sent and the call still reports success.
			if (Communicator.CommunicationReference == null)
				return true;
			XmlDocument xmlDisconnectRequest = new XmlDocument();
			xmlDisconnectRequest.Load(HrDtm.XmlDir + "XMLDisconnectRequest.xml");

			XmlNode disconnectNode = xmlDisconnectRequest.GetElementsByTagName("DisconnectRequest")[0];
			// As in PrepareToReleaseCommunication, the request is sent only while a reference is
			// held; the result is ignored.
			disconnectNode.Attributes["communicationReference"].Value = Communicator.CommunicationReference;

			Communicator.Communication.DisconnectRequest(Guid.NewGuid().ToString(), xmlDisconnectRequest.InnerXml);
			return true;
		}

		public bool PrepareToDelete()
		{
			return true;
		}

		public bool SetLanguage(int languageId)
		{
			return true;
		}

		/// <summary>
		/// The operation state is not consulted; the same template is returned every time.
		/// </summary>
		public string GetFunctions(string operationState)
		{
			XmlDocument document = new XmlDocument();
			document.Load(XmlDir + "XMLFunctions.xml");
			return document.InnerXml;
		}

		public bool InvokeFunctionRequest(string invokeId, string functionCall)
		{
			// Only the exact call string CloseUI is acted on; any other call is ignored and still
			// reports success.
			if (functionCall == "CloseUI")
				_fdtEvent.OnApplicationClosed(invokeId);
			return true;
		}

		public bool PrivateDialogEnabled(bool enabled)
		{
			return true;
		}

		public string GetInformation()
		{
			XmlDocument document = new XmlDocument();
			document.Load(XmlDir + "XMLInfo.xml");

			Version version = Asm.GetName().Version;

			XmlNode versionNode = document.GetElementsByTagName("fdt:VersionInformation")[0];
			versionNode.Attributes["name"].Value = "MemoRail Modbus";
			versionNode.Attributes["version"].Value = String.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
			versionNode.Attributes["vendor"].Value = "Calvino";
			versionNode.Attributes["date"].Value = "2018-06-01";

			// The schema and icon paths are absolute, built from the directory the assembly was
			// loaded from.
			XmlNode schemaDirNode = document.GetElementsByTagName("DtmSchemaPath")[0];
			schemaDirNode.Attributes["fdt:path"].Value = SchemaDir;

			XmlNode iconNode = document.GetElementsByTagName("fdt:DeviceIcon")[0];
			iconNode.Attributes["path"].Value = BaseDir + "MemoRail.ico";


			Trace.TraceInformation("Installed path: {0}", BaseDir);
			return document.InnerXml;
		}

		/// <summary>
		/// The parameter path is ignored; the address and tag are read from the Communicator, so
		/// they reflect the last Environment or SetParameters call.
		/// </summary>
		public string GetParameters(string parameterPath)
		{
			XmlDocument xmlParameter = new XmlDocument();
			xmlParameter.Load(XmlDir + "XMLParameter.xml");

			XmlNode modbusSerialNode = xmlParameter.GetElementsByTagName("mb:ModbusSerial")[0];
			modbusSerialNode.Attributes["slaveAddress"].InnerText = Communicator.SlaveAdress.ToString();

			XmlNode tagNode = xmlParameter.GetElementsByTagName("DtmDevice")[0];
			
			tagNode.Attributes["fdt:tag"].InnerText = Communicator.SlaveName;

			return xmlParameter.InnerXml;
		}

		public bool SetParameters(string parameterPath, string fdtXmlDocument)
		{
			Trace.TraceInformation(_sysTag);
			Trace.TraceInformation(fdtXmlDocument);

			XmlDocument xmlParameter = new XmlDocument();
			// Malformed XML throws XmlException here, before any value is changed.
			xmlParameter.InnerXml = fdtXmlDocument;
			XmlNode tagNode = xmlParameter.GetElementsByTagName("DtmDevice")[0];
			Communicator.SlaveName = tagNode.Attributes["fdt:tag"].InnerText;

			XmlNode modbusSerialNode = xmlParameter.GetElementsByTagName("mb:ModbusSerial")[0];
			int val = 1;

			// An address that is not an integer keeps the current one, while the tag name has
			// already been taken from the document.
			if (int.TryParse(modbusSerialNode.Attributes["slaveAddress"].InnerText, out val))
				Communicator.SlaveAdress = val;


			// Writes the entry in the tag,address,name form that Environment parses: tag Dev1,
			// address 7 and name P1 give "Dev1,7,P1", replacing the first entry for the tag or
			// else being appended.
			bool found = false;
			for (int i = 0; i < Properties.Settings.Default.Slaves.Count; i++ )
			{
				string[] values = Properties.Settings.Default.Slaves[i].Split(new[]{','});
				if(values[0] == _sysTag)
				{
					Properties.Settings.Default.Slaves[i] = values[0] + "," + Communicator.SlaveAdress.ToString() + "," +
					                                       Communicator.SlaveName;
					found = true;
					break;
				}
			}
			if(!found)
			Properties.Settings.Default.Slaves.Add(_sysTag +"," + Communicator.SlaveAdress.ToString() + "," + Communicator.SlaveName);



			// Saving persists the list to the user settings, so the next Environment call with the
			// same tag restores these values.
			Properties.Settings.Default.Save();
			return true;
		}

		/*Zusätzlichen Methoden für IDtmAtiveXInformation*/

		public string GetActiveXGuid(string functionCall)
		{
			Trace.WriteLine("GetActiveXGuid called.");
			return "{121C3E0E-DC6E-45dc-952B-A6617F0FAA99}"; // we only have one device type, so we don't need to distinguish here
		}

		// Methode gibt die ProgID der GUI zurück.
		public string GetActiveXProgId(string functionCall)
		{
			Trace.WriteLine("GetActiveXProgId called.");
			return "ControlLibGui.HrActiveX";
		}

		#endregion

		#region IFDTCommunicationEvents

		public void OnAbort(string communicationReference)
		{
		}

		public void OnConnectResponse(string invokeId, string response)
		{
			// Malformed XML throws here; a well-formed reply without a ConnectResponse element
			// leaves the reference and connected flag unchanged.
			XmlDocument xmlResponse = new XmlDocument{InnerXml = response};
			XmlNode curNode = xmlResponse.GetElementsByTagName("ConnectResponse")[0];
			if (curNode == null)
			{
				Trace.TraceError("Communication failed.");
			}
			else
			{
				Communicator.CommunicationReference = curNode.Attributes["communicationReference"].Value;
				Communicator.IsConnected = true;
			}
		}

		public void OnDisconnectResponse(string invokeId, string response)
		{
			// The reference is not cleared here; PrepareToReleaseCommunication clears it when the
			// request is accepted.
			Communicator.IsConnected = false;
			// The frame learns here that an accepted disconnect has completed.
			_fdtEvent.OnPreparedToReleaseCommunication(_sysTag);
		}

		public void OnTransactionResponse(string invokeId, string response)
		{
			// The Communicator matches the response to its waiting request by invoke id.
			Communicator.TransactionResponse(invokeId, response);
		}

		#endregion

		#region IDTMChannel

		public IFdtChannelCollection GetChannels()
		{
			// The collection holds only this instance, which is its own single channel, and the
			// same collection is returned on every call.
			return _Channels ?? (_Channels = new FdtChannelCollection {this});
		}

		public string GetChannelPath()
		{
			// The channel path is the system tag with "/1" appended, e.g. Dev1 gives "Dev1/1".
			return _sysTag + "/1";
		}

		public string GetChannelParameters(string parameterPath, string protocolId)
		{
			return "";
		}

		public bool SetChannelParameters(string parameterPath, string protocolId, string xmlDocument)
		{
			return true;
		}

		public void OnConnectResponse2(string invokeId, string parentInformation, string response)
		{
			OnConnectResponse(invokeId, response);
		}

		#endregion

		#region COM Persist related methods

		public void Load(IPropertyBag pPropBag, IErrorLog pErrorLog)
		{
		}

		public void Save(IPropertyBag pPropBag, int fClearDirty, int fSaveAllProperties)
		{
		}

		void IPersistStreamInit.GetSizeMax(ULARGE_INTEGER[] pcbSize)
		{
			GetSizeMax(pcbSize);
		}

		public void Load(IStream pstm)
		{
		}

		public void Save(IStream pstm, int fClearDirty)
		{
		}

		public void GetSizeMax(ULARGE_INTEGER[] pcbSize)
		{
		}

		public void InitNew()
		{
		}

		public int GetClassID(out Guid pClassId)
		{
			pClassId = new Guid("1E1027E3-39B7-4164-84E6-842AA2216C75");
			return 1;
		}

		public int IsDirty()
		{
			return 0;
		}

		/// <summary>
		/// The request and protocol arguments are ignored. The vendor name is set, then
		/// ProductName, ModelName and VendorURL entries get fixed values, while IdValue entries
		/// with other names keep the template's values.
		/// </summary>
		public string GetDeviceIdentificationInformation(string request, string protocolId)
		{
			XmlDocument xmldoc = new XmlDocument();
			xmldoc.Load(HrDtm.XmlDir + "ModbusDTMDeviceIdentificationInstance.xml");
			
			XmlNode venNode = xmldoc.GetElementsByTagName("DevId:IdManufacturer")[0];
			venNode.Attributes["modbusident:vendorName"].InnerText = "Calvino";
			
			foreach (XmlNode value in xmldoc.GetElementsByTagName("DevId:IdValue"))
			{
				switch (value.Attributes.GetNamedItem("modbusident:name").InnerText)
				{
					case "ProductName":
						value.Attributes["modbusident:value"].InnerText = "MemoRail";
						value.Attributes["modbusident:protocolSpecificName"].InnerText = "MemoRail";
						break;
					case "ModelName":
						value.Attributes["modbusident:value"].InnerText = "MemoRail Modbus";
						value.Attributes["modbusident:protocolSpecificName"].InnerText = "MemoRail Modbus";
						break;
					case "VendorURL":
						value.Attributes["modbusident:value"].InnerText = "http://www.calvino.example/";
						value.Attributes["modbusident:protocolSpecificName"].InnerText = "http://www.calvino.example/";
						break;
				}
			}

			return xmldoc.InnerXml;
		}

		void UCOMIPersistStreamInit.GetClassID(out Guid pClassId)
		{
			pClassId = new Guid("1E1027E3-39B7-4164-84E6-842AA2216C75");
		}

		public void Load(UCOMIStream pStm)
		{
		}

		public void Save(UCOMIStream pStm, bool fClearDirty)
		{
		}

		/// <summary>
		/// A size of zero is reported because the Save methods write nothing.
		/// </summary>
		public void GetSizeMax(out long pcbSize)
		{
			pcbSize = 0;
		}

		void UCOMIPersistPropertyBag.GetClassID(out Guid pClassId)
		{
			pClassId = new Guid("1E1027E3-39B7-4164-84E6-842AA2216C75");
		}

		public void Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog)
		{
		}

		public void Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties)
		{
		}

		void UCOMIPersist.GetClassID(out Guid pClassId)
		{
			pClassId = new Guid("1E1027E3-39B7-4164-84E6-842AA2216C75");
		}

		public void Load(string pszFileName, uint dwMode)
		{
		}

		public void Save(string pszFileName, int fRemember)
		{
		}

		public void SaveCompleted(string pszFileName)
		{
		}

		public void GetCurFile(out string ppszFileName)
		{
			ppszFileName = "";
		}

		#endregion
	}

	/// <summary>
	/// Exposes channels to the frame through the FDT collection interface, whose item lookup is
	/// one-based.
	/// </summary>
	internal class FdtChannelCollection : System.Collections.ObjectModel.Collection<IFdtChannel>, IFdtChannelCollection, IEnumerable
	{
		/// <summary>
		/// Hides the generic enumerator behind the non-generic IEnumerable one that the COM
		/// interface expects.
		/// </summary>
		public new IEnumerator GetEnumerator()
		{
			return base.GetEnumerator();
		}

		public IFdtChannel get_Item(ref object pvarIndex)
		{
			// pvarIndex must hold a boxed int; index 1 returns the first channel, and 0 or past
			// the count throws ArgumentOutOfRangeException.
			return base[(int)pvarIndex - 1];
		}
	}

	public class HexString
	{
	}
}
