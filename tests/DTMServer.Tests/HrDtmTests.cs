using System;
using System.IO;
using System.Xml;
using FdtHost;
using Microsoft.Win32;
using Xunit;

namespace DTMServer.Tests
{
	[Collection("Device")]
	public class HrDtmTests
	{
		private readonly Device _device;

		public HrDtmTests(Device device)
		{
			_device = device;
		}

		private static XmlElement Element(string xml, string name)
		{
			var document = new XmlDocument();
			document.LoadXml(xml);
			return (XmlElement)document.GetElementsByTagName(name)[0];
		}

		private static string ParameterDocument(string tag, string address)
		{
			return "<FDT xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\" xmlns:mb=\"x-schema:FDTModbusDataTypesSchema.xml\"><DtmDevice fdt:tag=\""
				+ tag + "\"><mb:ModbusSerial slaveAddress=\"" + address + "\" /></DtmDevice></FDT>";
		}

		[Fact]
		public void RegistrationWritesAndRemovesTheDtmCategories()
		{
			// The class key must list two implemented categories after registration; unregistering
			// is checked only to remove the device-DTM one.
			string categories = "CLSID\\{1e1027e3-39b7-4164-84e6-842aa2216c75}\\Implemented Categories\\";
			string deviceDtm = categories + "{036d1491-387b-11d4-86e1-00e0987270b9}";

			HrDtm.RegisterFunction(typeof(HrDtm));
			Assert.NotNull(Registry.ClassesRoot.OpenSubKey(categories + "{036d1490-387b-11d4-86e1-00e0987270b9}"));
			Assert.NotNull(Registry.ClassesRoot.OpenSubKey(deviceDtm));

			HrDtm.UnregisterFunction(typeof(HrDtm));
			Assert.Null(Registry.ClassesRoot.OpenSubKey(deviceDtm));
		}

		[Fact]
		public void SavedParametersAreLoadedForTheirSystemTag()
		{
			// A random tag name keeps settings saved by an earlier run from satisfying the
			// asserts.
			string name = Guid.NewGuid().ToString("N");
			var dtm = new HrDtm();
			dtm.Environment("Test_Saved", new Frame());
			Assert.True(dtm.SetParameters("", ParameterDocument(name, "5")));

			// A new HrDtm with the same system tag must get the tag and address back from the user
			// settings, stored as "systemTag,address,name".
			var reloaded = new HrDtm();
			reloaded.Environment("Test_Saved", new Frame());

			Assert.Equal(name, Element(reloaded.GetParameters(""), "DtmDevice").GetAttribute("fdt:tag"));
			Assert.Equal("5", Element(reloaded.GetParameters(""), "mb:ModbusSerial").GetAttribute("slaveAddress"));
			string userSettings = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
			Assert.Contains(Directory.GetFiles(userSettings, "user.config", SearchOption.AllDirectories),
				file => File.ReadAllText(file).Contains("Test_Saved,5," + name));
		}

		[Fact]
		public void ANonNumericAddressKeepsTheOldOne()
		{
			var dtm = new HrDtm();
			dtm.Environment("Test_Address", new Frame());
			dtm.SetParameters("", ParameterDocument("Pump", "3"));
			// "three" is not a number, so the address 3 must stay.
			dtm.SetParameters("", ParameterDocument("Pump", "three"));

			Assert.Equal("3", Element(dtm.GetParameters(""), "mb:ModbusSerial").GetAttribute("slaveAddress"));
		}

		[Fact]
		public void InformationNamesTheDtmAndItsFiles()
		{
			string information = _device.Dtm.GetInformation();
			XmlElement version = Element(information, "fdt:VersionInformation");

			Assert.Equal("MemoRail Modbus", version.GetAttribute("name"));
			Assert.Equal("Calvino", version.GetAttribute("vendor"));
			Assert.Equal(typeof(HrDtm).Assembly.GetName().Version.ToString(), version.GetAttribute("version"));
			Assert.Equal(HrDtm.SchemaDir, Element(information, "DtmSchemaPath").GetAttribute("fdt:path"));
			Assert.EndsWith("MemoRail.ico", Element(information, "fdt:DeviceIcon").GetAttribute("path"));
		}

		[Fact]
		public void FunctionsAndTheUserInterfaceReachTheFrame()
		{
			var frame = new Frame();
			var dtm = new HrDtm();
			dtm.Environment("Test_Functions", frame);

			XmlNodeList functions = Element(dtm.GetFunctions(""), "Functions").ChildNodes;
			Assert.Equal("2", ((XmlElement)functions[0]).GetAttribute("func:functionId"));
			Assert.Equal("3", ((XmlElement)functions[1]).GetAttribute("func:functionId"));
			Assert.Equal("ControlLibGui.HrActiveX", dtm.GetActiveXProgId(""));
			Assert.Equal(new Guid("121C3E0E-DC6E-45dc-952B-A6617F0FAA99"), new Guid(dtm.GetActiveXGuid("")));

			// "Help" must close nothing; "CloseUI" passes its invoke id to OnApplicationClosed,
			// and PrepareToRelease passes the system tag to OnPreparedToRelease.
			dtm.InvokeFunctionRequest("ui-1", "Help");
			Assert.Empty(frame.ClosedApplications);
			dtm.InvokeFunctionRequest("ui-1", "CloseUI");
			dtm.PrepareToRelease();

			Assert.Equal(new[] {"ui-1"}, frame.ClosedApplications);
			Assert.Equal(new[] {"Test_Functions"}, frame.PreparedToRelease);
		}

		[Fact]
		public void DeviceIdentificationNamesVendorAndProduct()
		{
			string identification = _device.Dtm.GetDeviceIdentificationInformation("", "");

			Assert.Equal("Calvino", Element(identification, "DevId:IdManufacturer").GetAttribute("modbusident:vendorName"));
			foreach (XmlElement value in Element(identification, "FDT").GetElementsByTagName("DevId:IdValue"))
				Assert.NotEqual("", value.GetAttribute("modbusident:value"));
		}

		[Fact]
		public void ConnectsToTheDeviceAtItsSlaveAddressOnly()
		{
			Assert.True(_device.Dtm.Communicator.IsConnected);
			Assert.NotNull(_device.Dtm.Communicator.CommunicationReference);

			var dtm = new HrDtm();
			dtm.Environment("Test_Wrong", new Frame());
			// Address 7 does not match the bus's slave address 1, so the bus answers a
			// communication error and the DTM must stay disconnected.
			dtm.SetParameters("", ParameterDocument("Other", "7"));
			string traced = Device.Traced(() => dtm.SetCommunication(_device.Bus));

			Assert.False(dtm.Communicator.IsConnected);
			Assert.Contains("Communication failed.", traced);
		}

		[Fact]
		public void ReleasingTheCommunicationDisconnectsAndTellsTheFrame()
		{
			var frame = new Frame();
			var dtm = new HrDtm();
			dtm.Environment("Test_Release", frame);
			// This DTM shares the fixture's bus, which removes only the reference named in a
			// disconnect, so the fixture's connection survives.
			dtm.SetCommunication(_device.Bus);
			Assert.True(dtm.Communicator.IsConnected);

			dtm.PrepareToReleaseCommunication();
			Assert.False(dtm.Communicator.IsConnected);
			Assert.Null(dtm.Communicator.CommunicationReference);
			Assert.True(dtm.ReleaseCommunication());
			Assert.Equal(new[] {"Test_Release"}, frame.PreparedToReleaseCommunication);
		}

		[Fact]
		public void TheDtmIsItsOnlyChannel()
		{
			var dtm = new HrDtm();
			dtm.Environment("Test_Channel", new Frame());
			object first = 1;

			// Item 1 of the channel collection must be the DTM itself, and the channel path is the
			// system tag followed by /1.
			Assert.Same(dtm, dtm.GetChannels().get_Item(ref first));
			Assert.Equal("Test_Channel/1", dtm.GetChannelPath());
			Assert.Equal("", dtm.GetChannelParameters("", ""));
			Assert.True(dtm.SetChannelParameters("", "", ""));
		}
	}
}
