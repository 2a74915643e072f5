/*
 * One queued Modbus request and its outcome; a null Output makes it a read, and any other Output
 * makes it a write.
 */
namespace DTMServer
{
    class ModbusParms
    {
        public string ParameterName { get; set; }
        public int StartAdress { get; set; }
        public int Quantity { get; set; }

        public bool Successful { get; set; }

        public string ResponseString { get; set; }
        public string InvokeId { get; set; }

        public string Output { get; set; }
        public string ErrorMessage { get; set; }
    }
}
