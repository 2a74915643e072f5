using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using FdtHost;
using Xunit;

namespace DTMServer.Tests
{
	[Collection("Device")]
	public class DeviceParametersTests
	{
		private readonly Device _device;

		public DeviceParametersTests(Device device)
		{
			_device = device;
		}

		private Communicator Communicator
		{
			get { return _device.Dtm.Communicator; }
		}

		/// <summary>Puts values into the device's registers, numbered as the register map numbers them.</summary>
		private void SetRegisters(int register, params ushort[] values)
		{
			// Map registers count from 1 and the bus array from 0, so SetRegisters(1010, 1, 0, 0)
			// fills indices 1009 to 1011.
			values.CopyTo(_device.Bus.Registers, register - 1);
		}

		private ushort[] Registers(int register, int quantity)
		{
			var values = new ushort[quantity];
			Array.Copy(_device.Bus.Registers, register - 1, values, 0, quantity);
			return values;
		}

		[Fact]
		public void CommandsReadAndWriteRegisters()
		{
			// The written "12345678" is expected to land with each register's bytes swapped,
			// 0x1234 becoming 0x3412, and a two-register read to give the original text back.
			Assert.Equal("", Communicator.Command("DEBUG_PARAMS", 1500, -1, "12345678"));
			Assert.Equal(new ushort[] {0x3412, 0x7856}, Registers(1500, 2));
			Assert.Equal("12345678", Communicator.Command("DEBUG_PARAMS", 1500, 2, null));
		}

		[Fact]
		public void RefusedAndFailedTransactionsLeaveNoValue()
		{
			// A DTM that was never given an environment or communication answers null, not an
			// empty string.
			Assert.Null(new HrDtm().Communicator.Command("User", 1010, 3, null));
			Assert.Contains("ExceptionCode: 2", Device.Traced(() => Assert.Equal("", Communicator.Command("DEBUG_PARAMS", 30000, 1, null))));
			_device.Dtm.OnTransactionResponse("unknown", "<FDT />");

			// These values are set first, so the asserts below show that an unanswered measurement
			// clears them rather than leaving them stale.
			_device.Parameters.Configuration["S2pH"].Value = 7f;
			_device.Parameters.Configuration["S2pHStatus"].Value = "80";
			_device.Bus.Silent = true;
			try
			{
				Assert.Contains("no answer", Device.Traced(() => _device.Parameters.StartMeasurement(null, false)));
			}
			finally
			{
				_device.Bus.Silent = false;
			}
			Assert.Null(_device.Value("S2pH"));
			Assert.Null(_device.Value("S2pHStatus"));

			// A request that the communication DTM refuses ends at once, with its message.
			string reference = Communicator.CommunicationReference;
			// The bus throws ArgumentException for a reference it does not know; a read must then
			// clear User, and a write must throw IOException.
			Communicator.CommunicationReference = "gone";
			var watch = Stopwatch.StartNew();
			try
			{
				_device.Parameters.Configuration["User"].Value = 1u;
				Assert.Contains("unknown communication reference", Device.Traced(() => _device.Parameters.ReadParameters("User")));
				Assert.Null(_device.Value("User"));
				_device.Parameters.Configuration["User"].Value = 1u;
				Assert.Contains("unknown communication reference", Device.Traced(() =>
					Assert.Throws<IOException>(() => _device.Parameters.WriteChannelParameter("User"))));
			}
			finally
			{
				Communicator.CommunicationReference = reference;
			}
			Assert.True(watch.ElapsedMilliseconds < 3000);
		}

		[Fact]
		public void TwoDevicesKeepTheirOwnConnectionAndValues()
		{
			var bus = new ModbusCommunication(1, 2000);
			var dtm = new HrDtm();
			dtm.Environment("Test_Second", new Frame());
			dtm.SetCommunication(bus);
			dtm.DeviceParameters.InitializeConfigurationItemList();
			// Index 1009 of the second bus is map register 1010, so User reads 4 there and 1 on
			// the fixture's bus.
			bus.Registers[1009] = 4;
			SetRegisters(1010, 1, 0, 0);

			dtm.DeviceParameters.ReadParameters("User");
			_device.Parameters.ReadParameters("User");

			Assert.Equal(4u, dtm.DeviceParameters.Configuration["User"].Value);
			Assert.Equal(1u, _device.Value("User"));
		}

		[Fact]
		public void AParameterNamedTwiceInTheMapStillTakesItsBytes()
		{
			// The copy gets a second two-byte User entry just before TagName; the test expects the
			// first User to keep register 1010 and TagName to sit at offset 2.
			string temp = Path.GetTempPath() + "MemoRail_Modbus.xml";
			string map = Path.GetDirectoryName(typeof(DeviceParameters).Assembly.Location) + "\\MemoRail_Modbus.xml";
			string shipped = File.ReadAllText(map);
			File.WriteAllText(temp, shipped.Replace("<ns0:Parameter><ns0:ParameterName>TagName",
				"<ns0:Parameter><ns0:ParameterName>User</ns0:ParameterName><ns0:ParamType>UINT16</ns0:ParamType><ns0:Bytes>2</ns0:Bytes></ns0:Parameter><ns0:Parameter><ns0:ParameterName>TagName"));
			var parameters = new DeviceParameters(new Communicator());
			try
			{
				parameters.InitializeConfigurationItemList();
			}
			finally
			{
				File.Delete(temp);
				File.WriteAllText(map, shipped);
			}
			Assert.Equal(1010, parameters.Configuration["User"].RegisterStart);
			Assert.Equal(2, parameters.Configuration["TagName"].ParameterOffset);
		}

		[Fact]
		public void ReadsSplitABlockByTypeAndByteOrder()
		{
			// Words come low first: 0x5678, 0x1234 give UserPasscode 0x12345678, and 0x0000,
			// 0x40E0 give the float bits 0x40E00000, which is 7.
			SetRegisters(1010, 0x0001, 0x5678, 0x1234);
			SetRegisters(2010, 0x0000, 0x40E0, 0x0080);
			_device.Parameters.ReadParameters("User");
			_device.Parameters.ReadParameters("S2pH");

			Assert.Equal(1u, _device.Value("User"));
			Assert.Equal(0x12345678u, _device.Value("UserPasscode"));
			Assert.Equal(7f, _device.Value("S2pH"));
			Assert.Equal("80", _device.Value("S2pHStatus"));

			// With IsBigEndian set, a register's high byte comes first, so the last register
			// 0x0302 splits into hardware version 3 and software version 2.
			SetRegisters(1003, 0x4D65, 0x6D6F, 0x5261, 0x696C, 0x2020, 0x2020, 0x0302);
			Communicator.IsBigEndian = true;
			try
			{
				_device.Parameters.ReadParameters("DeviceName");
			}
			finally
			{
				Communicator.IsBigEndian = false;
			}
			Assert.Equal("MemoRail    ", _device.Value("DeviceName"));
			Assert.Equal(3u, _device.Value("HardwareVersion"));
			Assert.Equal(2u, _device.Value("SoftwareVersion"));
		}

		[Fact]
		public void ChannelTwoShiftsOnlyChannelRegisters()
		{
			// For channel 2 the test expects ChannelCount and User from their usual registers but
			// S2pH from 12010, 10000 above channel 1's 2010.
			SetRegisters(100, 2);
			SetRegisters(1010, 0x0003, 0, 0);
			SetRegisters(12010, 0x0000, 0x4100, 0x0058);
			_device.Parameters.ActiveChannel = 2;
			try
			{
				_device.Parameters.ReadChannelParameters("ChannelCount");
				_device.Parameters.ReadChannelParameters("User");
				_device.Parameters.ReadChannelParameters("S2pH");
			}
			finally
			{
				_device.Parameters.ActiveChannel = 1;
			}
			Assert.Equal(2u, _device.Value("ChannelCount"));
			Assert.Equal(3u, _device.Value("User"));
			Assert.Equal(8f, _device.Value("S2pH"));
			Assert.Equal("58", _device.Value("S2pHStatus"));
		}

		[Fact]
		public void WritesEncodeTheWholeBlock()
		{
			// A write sends the named parameter's whole register block, so writing User also
			// carries UserPasscode as 0x0E23, 0x2E1C.
			_device.Parameters.Configuration["User"].Value = 1u;
			_device.Parameters.Configuration["UserPasscode"].Value = 0x2E1C0E23u;
			_device.Parameters.Configuration["TagName"].Value = "AB";
			_device.Parameters.Configuration["S2pHOffset"].Value = 7f;
			_device.Parameters.WriteChannelParameter("User");
			_device.Parameters.WriteChannelParameter("TagName");
			_device.Parameters.WriteChannelParameter("S2pHOffset");

			Assert.Equal(new ushort[] {0x0001, 0x0E23, 0x2E1C}, Registers(1010, 3));

			// A null value is written as zero.
			_device.Parameters.Configuration["User"].Value = null;
			_device.Parameters.WriteChannelParameter("UserPasscode");
			Assert.Equal(new ushort[] {0x0000, 0x0E23, 0x2E1C}, Registers(1010, 3));
			// "AB" is padded with spaces to four registers, the first character in the high byte.
			Assert.Equal(new ushort[] {0x4142, 0x2020, 0x2020, 0x2020}, Registers(1030, 4));
			_device.Parameters.Configuration["S2pHOffset"].Value = null;
			_device.Parameters.ReadParameters("S2pHOffset");
			Assert.Equal(7f, _device.Value("S2pHOffset"));
		}

		[Fact]
		public void MeasurementPollsItsTypeAndAlwaysX()
		{
			// Bits 0x41000000 at 2000 are 8 and 0x41A00000 at 2003 are 20.
			SetRegisters(2000, 0x0000, 0x4100, 0x0080);
			SetRegisters(2003, 0x0000, 0x41A0);
			_device.Parameters.Configuration["S1Temperature"].Value = null;

			_device.Parameters.StartMeasurement(null, false);
			Assert.Equal(8f, _device.Value("S1OxyPartialPressure"));
			Assert.Null(_device.Value("S1Temperature"));
			_device.Parameters.StartMeasurement("TEMP", false);
			Assert.Equal(20f, _device.Value("S1Temperature"));
			Assert.False(_device.Parameters.Autopause);

			// A measurement while disconnected is expected to switch Autopause on.
			Communicator.IsConnected = false;
			try
			{
				_device.Parameters.StartMeasurement(null, false);
			}
			finally
			{
				Communicator.IsConnected = true;
			}
			Assert.True(_device.Parameters.Autopause);

			// With the second argument true, each call flips the label between Stop and Start.
			_device.Parameters.StartMeasurement(null, true);
			Assert.Equal("Stop", _device.Parameters.MeasurementLabel);
			_device.Parameters.StartMeasurement(null, true);
			Assert.Equal("Start", _device.Parameters.MeasurementLabel);
			Assert.False(_device.Parameters.Autopause);

			Assert.True(_device.Parameters.ToggleAutoRefresh("User", true));
			Assert.False(_device.Parameters.ToggleAutoRefresh("User", true));
		}

		[Fact]
		public void DiagnosticsNotifyTheView()
		{
			var parameters = new DeviceParameters(new Communicator());
			var changed = new List<string>();
			parameters.PropertyChanged += (sender, args) => changed.Add(args.PropertyName);

			// The hex is read byte by byte, 0x41 to 0x44 giving "ABCD"; each set, clear and
			// AddError raises one event, in the order listed below.
			parameters.SetDebugCommand("41424344");
			Assert.Equal("ABCD", parameters.ResponseAscii);
			parameters.ClearDebugCommand();
			Assert.Equal("", parameters.ResponseBin + parameters.ResponseAscii);
			parameters.AddError("first");
			parameters.AddError("second");
			Assert.Equal("first\nsecond\n", parameters.ErrorLog);
			parameters.ClearError();
			Assert.Equal("", parameters.ErrorLog);

			Assert.Equal(new[] {"ResponseBin", "ResponseAscii", "ResponseBin", "ResponseAscii", "ErrorLog", "ErrorLog", "ErrorLog"}, changed);
		}

		[Fact]
		public void TheLogFileOnTheDesktopGetsErrorsButNoWarningsWithoutTheirSwitch()
		{
			// Trace output reaches Log.txt through listeners configured outside this class; the
			// file is deleted afterwards only if the test created it.
			string desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
			string log = desktop + "\\Log.txt";
			bool existed = File.Exists(log);
			Directory.CreateDirectory(desktop);
			File.AppendAllText(log, "");
			try
			{
				Trace.TraceError("log test error");
				Trace.TraceWarning("log test warning");
				Trace.TraceInformation("log test information");

				string text = File.ReadAllText(log);
				// An error line must carry -ERROR- and the tracing class's name before the
				// message, and warnings must be left out.
				Assert.Matches("-ERROR-.*DeviceParametersTests.*---\\s*log test error", text);
				Assert.Contains("log test information", text);
				Assert.DoesNotContain("log test warning", text);
			}
			finally
			{
				if (!existed)
					File.Delete(log);
			}
		}
	}
}
