using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
			Assert.Equal("", Communicator.Command("DEBUG_PARAMS", 1500, -1, "12345678"));
			Assert.Equal(new ushort[] {0x3412, 0x7856}, Registers(1500, 2));
			Assert.Equal("12345678", Communicator.Command("DEBUG_PARAMS", 1500, 2, null));
		}

		[Fact]
		public void RefusedAndFailedTransactionsLeaveNoValue()
		{
			Assert.Null(new HrDtm().Communicator.Command("User", 1010, 3, null));
			Assert.Contains("ExceptionCode: 2", Device.Traced(() => Assert.Equal("", Communicator.Command("DEBUG_PARAMS", 30000, 1, null))));
			_device.Dtm.OnTransactionResponse("unknown", "<FDT />");

			string reference = Communicator.CommunicationReference;
			Communicator.CommunicationReference = "gone";
			try
			{
				DeviceParameters.Configuration["User"].Value = 1u;
				DeviceParameters.Configuration["S2pH"].Value = 7f;
				DeviceParameters.Configuration["S2pHStatus"].Value = "80";
				string traced = Device.Traced(() =>
				{
					_device.Parameters.ReadParameters("User");
					_device.Parameters.StartMeasurement(null, false);
				});
				Assert.Contains("unknown communication reference", traced);
				Assert.Null(Device.Value("User"));
				Assert.Null(Device.Value("S2pH"));
				Assert.Null(Device.Value("S2pHStatus"));
			}
			finally
			{
				Communicator.CommunicationReference = reference;
			}
		}

		[Fact]
		public void ReadsSplitABlockByTypeAndByteOrder()
		{
			SetRegisters(1010, 0x0001, 0x5678, 0x1234);
			SetRegisters(2010, 0x0000, 0x40E0, 0x0080);
			_device.Parameters.ReadParameters("User");
			_device.Parameters.ReadParameters("S2pH");

			Assert.Equal(1u, Device.Value("User"));
			Assert.Equal(0x12345678u, Device.Value("UserPasscode"));
			Assert.Equal(7f, Device.Value("S2pH"));
			Assert.Equal("80", Device.Value("S2pHStatus"));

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
			Assert.Equal("MemoRail    ", Device.Value("DeviceName"));
			Assert.Equal(3u, Device.Value("HardwareVersion"));
			Assert.Equal(2u, Device.Value("SoftwareVersion"));
		}

		[Fact]
		public void ChannelTwoShiftsOnlyChannelRegisters()
		{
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
			Assert.Equal(2u, Device.Value("ChannelCount"));
			Assert.Equal(3u, Device.Value("User"));
			Assert.Equal(8f, Device.Value("S2pH"));
			Assert.Equal("58", Device.Value("S2pHStatus"));
		}

		[Fact]
		public void WritesEncodeTheWholeBlock()
		{
			DeviceParameters.Configuration["User"].Value = 1u;
			DeviceParameters.Configuration["UserPasscode"].Value = 0x2E1C0E23u;
			DeviceParameters.Configuration["TagName"].Value = "AB";
			DeviceParameters.Configuration["S2pHOffset"].Value = 7f;
			_device.Parameters.WriteChannelParameter("User");
			_device.Parameters.WriteChannelParameter("TagName");
			_device.Parameters.WriteChannelParameter("S2pHOffset");

			Assert.Equal(new ushort[] {0x0001, 0x0E23, 0x2E1C}, Registers(1010, 3));
			Assert.Equal(new ushort[] {0x4142, 0x2020, 0x2020, 0x2020}, Registers(1030, 4));
			DeviceParameters.Configuration["S2pHOffset"].Value = null;
			_device.Parameters.ReadParameters("S2pHOffset");
			Assert.Equal(7f, Device.Value("S2pHOffset"));
		}

		[Fact]
		public void MeasurementPollsItsTypeAndAlwaysX()
		{
			SetRegisters(2000, 0x0000, 0x4100, 0x0080);
			SetRegisters(2003, 0x0000, 0x41A0);
			DeviceParameters.Configuration["S1Temperature"].Value = null;

			_device.Parameters.StartMeasurement(null, false);
			Assert.Equal(8f, Device.Value("S1OxyPartialPressure"));
			Assert.Null(Device.Value("S1Temperature"));
			_device.Parameters.StartMeasurement("TEMP", false);
			Assert.Equal(20f, Device.Value("S1Temperature"));
			Assert.False(_device.Parameters.Autopause);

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
