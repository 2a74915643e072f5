using System;
using System.Diagnostics;
using System.IO;
using FdtHost;
using Xunit;

namespace DTMServer.Tests
{
	/// <summary>
	/// The one DTM that sends transactions, connected to the stand-in device at slave address 1
	/// with the register map loaded.
	/// </summary>
	public class Device
	{
		public readonly Frame Frame = new Frame();
		public readonly ModbusCommunication Bus = new ModbusCommunication(1, 20000);
		public readonly HrDtm Dtm = new HrDtm();

		public Device()
		{
			Dtm.Environment("Test_Device", Frame);
			Dtm.SetCommunication(Bus);
			Dtm.DeviceParameters.InitializeConfigurationItemList();
		}

		public DeviceParameters Parameters
		{
			get { return Dtm.DeviceParameters; }
		}

		public object Value(string name)
		{
			return Parameters.Configuration[name].Value;
		}

		/// <summary>Runs the action and returns what it traced.</summary>
		public static string Traced(Action action)
		{
			var log = new StringWriter();
			var listener = new TextWriterTraceListener(log);
			Trace.Listeners.Add(listener);
			try
			{
				action();
			}
			finally
			{
				Trace.Listeners.Remove(listener);
			}
			return log.ToString();
		}
	}

	[CollectionDefinition("Device")]
	public class DeviceCollection : ICollectionFixture<Device>
	{
	}
}
