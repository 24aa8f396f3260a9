/*
 * Console stress test that repeatedly reads and then writes a holding register on a Modbus device.
 * Main asks for the register, timeout and test count, then TestRunner waits for Enter and calls
 * Connect. Connect scans ports with ModbusDevicesSearcher and opens a driver on the first port
 * where a device answered. RunTest loops the read-write pair and counts failures by exception
 * type. It then prints the failure percentage, disconnects and calls Main again, so the program
 * keeps cycling through new rounds.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using OsmModbusController;
using OsmModbusController.Exceptions;

namespace ModbusStressTester
{
    internal class Program
    {
        /// <summary>
        /// Created by Connect and used by RunTest, which disconnects it at the end of each round.
        /// </summary>
        private static ModbusDriver _modbusDriver;

        /// <summary>
        /// This and the next two fields are filled by SetValue before any test runs.
        /// </summary>
        private static int _numberOfTests;

        /// <summary>
        /// The same register is used for both the read and the write of zero.
        /// </summary>
        private static ushort _registerAddress;

        private static int _timeOut;

        private static void Main()
        {
            Console.WriteLine(string.Format("ModbusStressTester v.{0}", Assembly.GetExecutingAssembly().GetName().Version));            
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            // Repeats until all three inputs parse.
            while (!SetValue()) { }
            TestRunner();
        }

        private static bool SetValue()
        {
            try
            {
                Console.WriteLine("Enter register address for reading/writing byte value '0' [Default:3]:");
                var valueStr = Console.ReadLine();
                // Empty input takes the default. Anything Convert.ToUInt16 rejects, such as
                // letters or a value above 65535, throws and makes SetValue return false.
                _registerAddress = valueStr == string.Empty ? (ushort) 3 : Convert.ToUInt16(valueStr);

                Console.WriteLine("Enter modbus timeout (ms) [Default:300]:");
                valueStr = Console.ReadLine();
                _timeOut = valueStr == string.Empty ? 300 : Convert.ToUInt16(valueStr);

                Console.WriteLine("Enter number of test: [Default:10000]:");
                valueStr = Console.ReadLine();
                // Also parsed as UInt16, so a round has at most 65535 tests.
                _numberOfTests = valueStr == string.Empty ? 10000 : Convert.ToUInt16(valueStr);
                return true;
            }
            catch (Exception)
            {
                Console.WriteLine("Incorrect value");
                // Main asks for all three values again.
                return false;
            }
        }

        private static void TestRunner()
        {
            Console.WriteLine("Press <Enter> for start test...");                        
            
            Console.ReadLine();
            if (Connect())
                RunTest();
            else
            {
                Console.WriteLine("No modbus devices found. Press <Enter> to search again...");                
                Console.ReadLine();
                // Calls itself to repeat the whole wait-and-search step after each failed search.
                TestRunner();
            }
        }
        
        private static void RunTest()
        {
            int numberOfReadException = 0;
            int numberOfWriteException = 0;
            int numberOfDeviceNotFoundException = 0;

            Console.WriteLine("Starting...");
            for (int i = 1; i <= _numberOfTests; i++)
            {
                try
                {
                    // Device address 1 is fixed, matching the only address FindDevices probes with
                    // its defaults. If the read throws, the write in that iteration is skipped.
                    _modbusDriver.HoldingRegister.ReadByte(1, _registerAddress);
                    _modbusDriver.HoldingRegister.WriteByte(1, _registerAddress, 0);
                }
                catch (DeviceIsNotRespondingException)
                {
                    numberOfDeviceNotFoundException += 1;
                }
                catch (RegisterReadingException)
                {
                    numberOfReadException += 1;
                }
                catch (RegisterWritingException)
                {
                    numberOfWriteException += 1;
                }
                catch (Exception exc)
                {
                    // Any other exception stops the run. For example, failing at i = 250 of 1000
                    // reports 25 percent done, counting the failed test.
                    Console.WriteLine("Test is terminated. Reason: {0}", exc.Message);
                    Console.WriteLine("Percent of done: {0}", 100 * i / (double) _numberOfTests);
                    break;
                }
                Console.WriteLine("Current test: {0} ReadingException: {1} WritingException: {2} Number of DeviceNotFoundException: {3}",
                    i, numberOfReadException, numberOfWriteException, numberOfDeviceNotFoundException);
            }

            // Read, write and no-response errors all count. Example: 30 read, 20 write plus 50
            // no-response errors in 10000 tests gives 1%.
            var percentOfFails = 100 * (numberOfReadException + numberOfWriteException + numberOfDeviceNotFoundException)/(double) _numberOfTests;

            Console.WriteLine("Test done");
            Console.WriteLine("Percent of fails: {0}%", percentOfFails);
            Console.ReadLine();
            _modbusDriver.Disconnect();
            // Restarts from the prompts, so newly entered values apply to the next round.
            Main();
        }

        private static bool Connect()
        {
            var modbusDeviceSearcher = new ModbusDevicesSearcher();
            var deviceList = modbusDeviceSearcher.FindDevices();

            if (deviceList.Count != 0)
            {
                // Only the first found device's port is used, and the baud rate matches the one
                // used while searching.
                _modbusDriver = new ModbusDriver(deviceList[0].PortName, 57600);
                _modbusDriver.Connect();
                // Retries and TimeOut are set after Connect and stay in effect for the whole run.
                _modbusDriver.Retries = 1;
                _modbusDriver.TimeOut = _timeOut;
                Console.WriteLine("Device found and connected");
                return true;
            }
            return false;
        }
    }
}
