// Stands in for the maker's OsmModbusController library: the exceptions that ModbusDriver throws.
using System;

namespace OsmModbusController.Exceptions
{
    public class DeviceIsNotRespondingException : Exception
    {
        public DeviceIsNotRespondingException(string message) : base(message)
        {
        }
    }

    public class RegisterReadingException : Exception
    {
        public RegisterReadingException(string message) : base(message)
        {
        }
    }

    public class RegisterWritingException : Exception
    {
        public RegisterWritingException(string message) : base(message)
        {
        }
    }
}
