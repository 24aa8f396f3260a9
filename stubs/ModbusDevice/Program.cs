// A stand-in for a Modbus RTU device: slave address 1, holding registers 0 to 9, all 0 at the start;
// the register numbers given as arguments are read-only. It answers the requests read from standard
// input on standard output, so that socat can join it to a pseudo-terminal.
using System;
using System.Linq;
using OsmModbusController;

namespace ModbusDevice
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var registers = new ushort[10];
            var readOnlyRegisters = args.Select(int.Parse).ToList();
            var input = Console.OpenStandardInput();
            var output = Console.OpenStandardOutput();
            var request = new byte[8];
            // Functions 03 and 06 are 8 bytes; one for another address or with a wrong CRC gets
            // no answer.
            while (input.ReadAtLeast(request, 8, false) == 8)
            {
                if (request[0] != 1 || !Crc16.IsValid(request))
                    continue;
                var function = request[1];
                var register = request[2] << 8 | request[3];
                var exceptionCode = function != 3 && function != 6 ? 1
                    : register > 9 || function == 6 && readOnlyRegisters.Contains(register) ? 2 : 0;
                byte[] answer;
                if (exceptionCode != 0)
                    answer = new byte[] { 1, (byte) (function | 0x80), (byte) exceptionCode, 0, 0 };
                else if (function == 3)
                    answer = new byte[] { 1, 3, 2, (byte) (registers[register] >> 8), (byte) registers[register], 0, 0 };
                else
                {
                    registers[register] = (ushort) (request[4] << 8 | request[5]);
                    answer = request;
                }
                Crc16.Set(answer);
                output.Write(answer);
            }
        }
    }
}
