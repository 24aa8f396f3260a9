// Stands in for the maker's OsmModbusController library: a Modbus RTU master on a serial port.
using System;
using System.Diagnostics;
using System.IO.Ports;
using OsmModbusController.Exceptions;

namespace OsmModbusController
{
    public class ModbusDriver
    {
        private readonly SerialPort _serialPort;

        public ModbusDriver(string portName, int baudRate)
        {
            _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            HoldingRegister = new HoldingRegister(this);
        }

        public string PortName
        {
            get { return _serialPort.PortName; }
            set { _serialPort.PortName = value; }
        }

        // Both are read at each request, so a change after Connect takes effect.
        public int Retries { get; set; } = 3;

        public int TimeOut { get; set; } = 300;

        public HoldingRegister HoldingRegister { get; }

        public void Connect()
        {
            _serialPort.Open();
        }

        public void Disconnect()
        {
            if (_serialPort.IsOpen)
                _serialPort.Close();
        }

        /// <summary>
        /// Sends one request and returns the whole answer; with none in time the request is sent
        /// again, up to Retries more times.
        /// </summary>
        internal byte[] Request(byte address, byte function, ushort register, ushort value)
        {
            var frame = new byte[] { address, function, (byte) (register >> 8), (byte) register, (byte) (value >> 8), (byte) value, 0, 0 };
            Crc16.Set(frame);
            for (int attempt = 0; attempt <= Retries; attempt++)
            {
                _serialPort.DiscardInBuffer();
                _serialPort.Write(frame, 0, frame.Length);
                var answer = ReadAnswer();
                if (answer != null)
                    return answer;
            }
            throw new DeviceIsNotRespondingException(string.Format("Device {0} is not responding", address));
        }

        // Reads as far as the function code says: an exception answer is 5 bytes, a read answer 5
        // plus its byte count, a write answer 8. Null when the answer is not whole in time.
        private byte[] ReadAnswer()
        {
            var answer = new byte[260];
            int length = 3, count = 0;
            var stopwatch = Stopwatch.StartNew();
            while (count < length)
            {
                var timeLeft = TimeOut - (int) stopwatch.ElapsedMilliseconds;
                if (timeLeft <= 0)
                    return null;
                _serialPort.ReadTimeout = timeLeft;
                try
                {
                    count += _serialPort.Read(answer, count, length - count);
                }
                catch (TimeoutException)
                {
                    return null;
                }
                if (count >= 3)
                    length = (answer[1] & 0x80) != 0 ? 5 : answer[1] == 3 ? 5 + answer[2] : 8;
            }
            return answer[..length];
        }
    }

    public class HoldingRegister
    {
        private readonly ModbusDriver _modbusDriver;

        internal HoldingRegister(ModbusDriver modbusDriver)
        {
            _modbusDriver = modbusDriver;
        }

        /// <summary>
        /// Function 03 for one register; returns the low byte of its value.
        /// </summary>
        public byte ReadByte(byte address, ushort register)
        {
            var answer = _modbusDriver.Request(address, 3, register, 1);
            var fault = GetFault(answer);
            if (fault != null)
                throw new RegisterReadingException(string.Format("Register {0} not read: {1}", register, fault));
            return answer[4];
        }

        /// <summary>
        /// Function 06 with the value given.
        /// </summary>
        public void WriteByte(byte address, ushort register, byte value)
        {
            var fault = GetFault(_modbusDriver.Request(address, 6, register, value));
            if (fault != null)
                throw new RegisterWritingException(string.Format("Register {0} not written: {1}", register, fault));
        }

        private static string GetFault(byte[] answer)
        {
            if (!Crc16.IsValid(answer))
                return "wrong CRC";
            if ((answer[1] & 0x80) != 0)
                return string.Format("exception code {0}", answer[2]);
            return null;
        }
    }
}
