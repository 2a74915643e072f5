using System;
using System.Collections.Generic;
using DTMServer;
using FdtHost;

namespace Example
{
	/// <summary>
	/// Plays the frame's part: starts the DTM for the system tag in args[0], connects it to the
	/// stand-in bus, writes each Name=Value argument, then reads and prints every readable parameter.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: mono Example.exe SYSTEMTAG [Name=Value ...]");
				return 2;
			}
			var frame = new Frame();
			var dtm = new HrDtm();
			dtm.Environment(args[0], frame);
			dtm.SetCommunication(new ModbusCommunication(1, 20000));
			if (!dtm.Communicator.IsConnected)
			{
				Console.Error.WriteLine("no connection to slave address " + dtm.Communicator.SlaveAdress);
				return 1;
			}
			dtm.DeviceParameters.InitializeConfigurationItemList();

			int failed = 0;
			for (int i = 1; i < args.Length; i++)
			{
				try
				{
					string name = args[i].Substring(0, args[i].IndexOf('='));
					string text = args[i].Substring(name.Length + 1);
					DeviceConfigurationItem item = dtm.DeviceParameters.Configuration[name];
					// The whole block is written, so its other parameters are read first, as the GUI does.
					if (item.IsReadable)
						dtm.DeviceParameters.ReadParameters(name);
					if (item.ValueType == typeof(uint))
						item.Value = uint.Parse(text);
					else if (item.ValueType == typeof(float))
						item.Value = float.Parse(text);
					else
						item.Value = text;
					dtm.DeviceParameters.WriteChannelParameter(name);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(args[i] + ": " + e.Message);
					failed++;
				}
			}

			// One read a register block fills all of its parameters.
			var readBlocks = new HashSet<string>();
			foreach (DeviceConfigurationItem item in dtm.DeviceParameters.Configuration.Values)
			{
				if (item.IsReadable && readBlocks.Add(item.CommandName))
					dtm.DeviceParameters.ReadParameters(item.ParameterName);
			}
			foreach (DeviceConfigurationItem item in dtm.DeviceParameters.Configuration.Values)
			{
				if (item.IsReadable)
					Console.WriteLine(item.ParameterName + "=" + item.Value);
			}

			dtm.PrepareToReleaseCommunication();
			dtm.ReleaseCommunication();
			return failed == 0 ? 0 : 1;
		}
	}
}
