/*
 * Parses each request as XML, keeps the DTMs it has connected under reference strings counted up
 * from 1, and tells only reads of holding registers apart, handling any other transaction as a
 * write of multiple registers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Jigfdt.Fdt100;

// Stand-in for the Modbus communication DTM and the device on its bus, which are not rebuilt
// here: the device is a plain store of holding registers, zero at start, and every request is
// answered at once from the request and the registers through the IFdtCommunicationEvents of the
// DTM that holds the request's communication reference.
namespace FdtHost
{
	public class ModbusCommunication : IFdtCommunication
	{
		public const string BusCategory = "{6C7E5A52-3F9B-4D1A-9A43-2E5B0C8D7F10}";
		private const string Namespaces = " xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\"";

		/// <summary>The device's holding registers by their 0-based Modbus address.</summary>
		public readonly ushort[] Registers;

		/// <summary>While set, the device does not answer, and each transaction gets a communication error.</summary>
		public bool Silent;

		private readonly int _slaveAddress;
		private readonly Dictionary<string, IFdtCommunicationEvents> _connections = new Dictionary<string, IFdtCommunicationEvents>();
		private int _lastReference;

		public ModbusCommunication(int slaveAddress, int registerCount)
		{
			_slaveAddress = slaveAddress;
			Registers = new ushort[registerCount];
		}

		public string GetSupportedProtocols()
		{
			return "<FDT" + Namespaces + "><fdt:BusCategory busCategory=\"" + BusCategory + "\" /></FDT>";
		}

		public bool ConnectRequest(IFdtCommunicationEvents callback, string invokeId, string protocolId, string fdtXmlDocument)
		{
			if (protocolId != BusCategory)
				return false;
			XmlNode serial = Parse(fdtXmlDocument).GetElementsByTagName("mb:ModbusSerial")[0];
			if (serial.Attributes["slaveAddress"].Value != _slaveAddress.ToString())
			{
				callback.OnConnectResponse(invokeId, Error("no device at slave address " + serial.Attributes["slaveAddress"].Value));
				return true;
			}
			string reference = (++_lastReference).ToString();
			_connections.Add(reference, callback);
			callback.OnConnectResponse(invokeId, "<FDT><ConnectResponse communicationReference=\"" + reference + "\" /></FDT>");
			return true;
		}

		public bool DisconnectRequest(string invokeId, string fdtXmlDocument)
		{
			string reference = Parse(fdtXmlDocument).GetElementsByTagName("DisconnectRequest")[0].Attributes["communicationReference"].Value;
			IFdtCommunicationEvents dtm;
			if (!_connections.TryGetValue(reference, out dtm))
				return false;
			_connections.Remove(reference);
			dtm.OnDisconnectResponse(invokeId, "<FDT><DisconnectResponse communicationReference=\"" + reference + "\" /></FDT>");
			return true;
		}

		public bool TransactionRequest(string invokeId, string fdtXmlDocument)
		{
			XmlElement request = Parse(fdtXmlDocument).DocumentElement.FirstChild as XmlElement;
			string reference = request.GetAttribute("communicationReference");
			IFdtCommunicationEvents dtm;
			if (!_connections.TryGetValue(reference, out dtm))
				throw new ArgumentException("unknown communication reference '" + reference + "'");
			dtm.OnTransactionResponse(invokeId, Silent ? Error("no answer from slave address " + _slaveAddress) : Answer(request));
			return true;
		}

		private string Answer(XmlElement request)
		{
			string reference = request.GetAttribute("communicationReference");
			if (request.Name == "ReadHoldingRegistersReq")
			{
				int start = int.Parse(request.GetAttribute("startAddress"));
				int quantity = int.Parse(request.GetAttribute("quantity"));
				// A Modbus device answers exception 3 to a read of more than 125 registers; this
				// stub accepts any quantity that fits its array.
				if (!InDevice(start, quantity))
					return ModbusException(2);
				var values = new StringBuilder();
				for (int i = start; i < start + quantity; i++)
					values.Append(Registers[i].ToString("X4"));
				return "<FDT><ReadHoldingRegistersRsp communicationReference=\"" + reference + "\" registerValues=\"" + values + "\" /></FDT>";
			}

			int address = int.Parse(request.GetAttribute("outputAddress"));
			string hex = request.GetAttribute("registerValues");
			if (hex.Length == 0 || hex.Length % 4 != 0)
				return ModbusException(3);
			if (!InDevice(address, hex.Length / 4))
				return ModbusException(2);
			for (int i = 0; i < hex.Length / 4; i++)
				Registers[address + i] = Convert.ToUInt16(hex.Substring(i * 4, 4), 16);
			return "<FDT><WriteMultipleRegistersRsp communicationReference=\"" + reference + "\" outputAddress=\"" + address + "\" quantity=\"" + hex.Length / 4 + "\" /></FDT>";
		}

		private bool InDevice(int start, int quantity)
		{
			return start >= 0 && quantity > 0 && start + quantity <= Registers.Length;
		}

		private static string ModbusException(int code)
		{
			return "<FDT><ModbusExceptionRsp modbusExceptionCode=\"" + code + "\" /></FDT>";
		}

		private static string Error(string descriptor)
		{
			return "<FDT" + Namespaces + "><fdt:CommunicationError descriptor=\"" + descriptor + "\" /></FDT>";
		}

		private static XmlDocument Parse(string xml)
		{
			var document = new XmlDocument();
			document.LoadXml(xml);
			return document;
		}
	}
}
