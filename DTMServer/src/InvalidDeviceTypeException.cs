/*
 * Exception type that adds nothing to Exception beyond its message.
 */
using System;

namespace DTMServer
{
    class InvalidDeviceTypeException : Exception
    {
        public InvalidDeviceTypeException(string message) : base(message)
        {
        }
    }
}
