/*
 * Sends Modbus register reads and writes for one device through an IFdtCommunication, and turns
 * each asynchronous answer back into the result of a blocking call. Command packs a request into a
 * ModbusParms keyed by a fresh GUID, queues it and waits up to three seconds. The queue's DoWork
 * handler, Execute, fills an XML request template and sends it. The answer arrives separately
 * through TransactionResponse, which finds the item by its id, records the result or an error and
 * calls Next. A send failure ends the item the same way, through Failed. Only a non-null
 * Communication assignment creates the queue, so it must happen before Command is used.
 */
using System;
using Jigfdt.Fdt100;
using System.Xml;
using System.Diagnostics;

namespace DTMServer
{
    public class Communicator
    {
        /// <summary>
        /// One queue per Communicator, so each device's work goes out on its own connection; it is
        /// created by the first non-null Communication assignment.
        /// </summary>
        private TransmissionQueue<ModbusParms> _processQueue;

        public string CommunicationReference { get; set; }
        public string SlaveName { get; set; }
        public int SlaveAdress { get; set; }
        public bool IsConnected { get; set; }
        public bool IsBigEndian { get; set; }

        private IFdtCommunication _communication;
        public IFdtCommunication Communication
        {
            get
            {
                return _communication;
            }
            set
            {
                _communication = value;
                // Assigning null keeps the existing queue, and a later non-null assignment reuses
                // it, so the handlers are attached only once.
                if (value != null)
                    if (_processQueue == null)
                    {
                        _processQueue = new TransmissionQueue<ModbusParms>("ModbusQueue");
                        _processQueue.DoWork += Execute;
                        _processQueue.WorkException += ExecuteException;
                    }                    
            }
        }

        private void ExecuteException(object sender, TransmissionQueueExceptionEventArgs args)
        {
        }

        private void Execute(object sender, TransmissionQueueEventArgs<ModbusParms> args)
        {
            // A null Output marks a read; any other Output, even an empty string, is sent as a
            // write of those register values.
            if (args.Work.Output == null)
                ReadRequest(args.Work.InvokeId, args.Work.StartAdress, args.Work.Quantity);
            else
                WriteRequest(args.Work.InvokeId, args.Work.StartAdress, args.Work.Output);
        }

        public string Command(string parameterName, int startAdress, int quantity, string output)
        {
            // Returns null without queuing anything; callers treat null as no answer at all,
            // unlike the empty string that a device error leaves.
            if (!IsConnected) return null;
            if (parameterName == null) return null;

            var modbus = new ModbusParms()
            {
                InvokeId = Guid.NewGuid().ToString(),
                ParameterName = parameterName,
                StartAdress = startAdress,
                Quantity = quantity,
                Output = output
            };

            var waitForWorkThread = _processQueue.QueueForWork(modbus.InvokeId, modbus);
            if (waitForWorkThread == null)
                return null;

            // The wait result is not checked: after three seconds with no answer, Successful is
            // still false and ResponseString still null, so null is returned.
            waitForWorkThread.WaitOne(3000);
            if (!modbus.Successful)
            {
                Trace.TraceError(modbus.ErrorMessage);
                _processQueue.Next(modbus.InvokeId);
            }

            // Returns null when nothing answered or the send failed, and an empty string after a
            // communication or Modbus exception, or after a successful write. After a successful
            // read it returns the converted register values.
            return modbus.ResponseString;
        }

        private void ReadRequest(string invokeId, int startAdress, int quantity)
        {
            if (Communication == null) return;

            // The address sent is one below the register given, e.g. register 1001 goes out as
            // startAddress 1000.
            startAdress -= 1;

            var xmlDoc = new XmlDocument();
            // The request comes from a template file; only these three attributes are overwritten,
            // and everything else in the template is sent as stored.
            xmlDoc.Load(HrDtm.XmlDir + "XMLTransactionRequestRead.xml");

            var xmlNode = xmlDoc.GetElementsByTagName("ReadHoldingRegistersReq")[0];
            xmlNode.Attributes["communicationReference"].Value = CommunicationReference;
            xmlNode.Attributes["startAddress"].Value = startAdress.ToString();
            xmlNode.Attributes["quantity"].Value = quantity.ToString();
            
            // A failure of TransactionRequest ends the item at once with its message.
            try
            {
                 Communication.TransactionRequest(invokeId, xmlDoc.InnerXml);
            }
            catch (Exception e)
            {
                Failed(invokeId, e);
            }
        }

        private void WriteRequest(string invokeId, int startAdress, string output)
        {
            if (Communication == null) return;

            // Outgoing values pass through SwapRegisterValues, as read values do in
            // TransactionResponse.
            output = TypeConverter.SwapRegisterValues(output);
            Trace.TraceInformation("writing start address: {0}, value {1}", startAdress, output);

            startAdress -= 1;

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(HrDtm.XmlDir + "XMLTransactionRequestWrite.xml");
            var xmlNode = xmlDoc.GetElementsByTagName("WriteMultipleRegistersReq")[0];
            xmlNode.Attributes["communicationReference"].Value = CommunicationReference;
            xmlNode.Attributes["outputAddress"].Value = startAdress.ToString();
            xmlNode.Attributes["registerValues"].Value = output;

            // As on the read path, a failure ends the item at once with its message.
            try
            {
                Communication.TransactionRequest(invokeId, xmlDoc.InnerXml);
            }
            catch (Exception e)
            {
                Failed(invokeId, e);
            }
        }

        private void Failed(string invokeId, Exception e)
        {
            // The message is stored only if the queue still knows the item, but Next is called
            // either way so the item ends.
            var modbus = _processQueue.GetWorkItem(invokeId);
            if (modbus != null)
                modbus.ErrorMessage = e.Message;
            _processQueue.Next(invokeId);
        }
      
        public void TransactionResponse(string invokeId, string response)
        {
            var modbus = _processQueue.GetWorkItem(invokeId);
            if (modbus == null) return;

            // Both error branches return after this reset, so they leave Successful false and an
            // empty ResponseString.
            modbus.Successful = false;
            modbus.ResponseString = "";

            // XmlResolver is null, so no external resources are resolved while the device answer
            // is parsed.
            var xmlDocument = new XmlDocument {XmlResolver = null, InnerXml = response};

            var readDataResp = xmlDocument.GetElementsByTagName("ReadHoldingRegistersRsp")[0];            
            var communicationError = xmlDocument.GetElementsByTagName("fdt:CommunicationError")[0];
            // A communication error is checked before a Modbus exception, so it wins if both are
            // present. For example, errorCode 5 with descriptor timeout gives "ErrorCode: 5 -
            // timeout", and a missing errorCode leaves a blank in its place.
            if (communicationError != null)
            {
                modbus.ErrorMessage = "ErrorCode: " + (communicationError.Attributes["errorCode"] != null ? communicationError.Attributes["errorCode"].Value : " ") + " - " + communicationError.Attributes["descriptor"].Value;
                _processQueue.Next(invokeId);
                return;
            }

            var modbusException = xmlDocument.GetElementsByTagName("ModbusExceptionRsp")[0];
            if (modbusException != null)
            {
                // Without a modbusExceptionCode attribute the item still fails, but with no
                // message. The address shown is the one before the decrement, e.g. "ExceptionCode:
                // 2 (1001)".
                if (modbusException.Attributes["modbusExceptionCode"] != null)
                {
                    modbus.ErrorMessage = "ExceptionCode: " + modbusException.Attributes["modbusExceptionCode"].Value + " (" + modbus.StartAdress + ")";
                }
                _processQueue.Next(invokeId);
                return;
            }

            // Any answer without either error counts as success; a write answer has no
            // ReadHoldingRegistersRsp, so its ResponseString stays empty.
            modbus.Successful = true;

            if (readDataResp != null)
            {
                Trace.WriteLine("RawValue: " + readDataResp.Attributes["registerValues"].Value);

                modbus.ResponseString = TypeConverter.SwapRegisterValues(readDataResp.Attributes["registerValues"].Value);

                Trace.WriteLine("SwapValue: " + modbus.ResponseString);
            }

            _processQueue.Next(invokeId);
        }
    }
}
