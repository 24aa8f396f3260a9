/*
 * Scans the serial ports reported by SerialPortControl for Modbus devices that answer a
 * holding-register read. FindDevices reuses one ModbusDriver and points it at each port in turn.
 * For each port that connects, it tries every address in the given range through TestDevice. An
 * address counts as found when TestDevice returns without throwing, and the driver is disconnected
 * before the list is returned.
 */
using System;
using System.Collections.Generic;
using OsmControl;
using OsmModbusController;
using OsmModbusController.Exceptions;

namespace ModbusStressTester
{
    class ModbusDevicesSearcher
    {
        private readonly SerialPortControl _serialPortControl;
        private readonly ModbusDriver _modbusDriver;
        /// <summary>
        /// One result of a scan: the port and device address that answered. A device seen on
        /// several ports or addresses gives several entries.
        /// </summary>
        public struct ModbusDeviceInfo
        {
            public string PortName;
            public byte Address;

            public ModbusDeviceInfo(byte address, string portName)
            {
                Address = address;
                PortName = portName;
            }
        }
        
        public ModbusDevicesSearcher()
        {
            // The port name here is only a starting value, because FindDevices sets PortName for
            // each port before connecting.
            _modbusDriver = new ModbusDriver("COM1", 57600);
            _serialPortControl = new SerialPortControl();                
        }

        /// <summary>
        /// With the default bounds only address 1 is tried. For example, minAddress 1 and
        /// maxAddress 3 probe addresses 1, 2 and 3 on each port that connects.
        /// </summary>
        public List<ModbusDeviceInfo> FindDevices(byte minAddress = 1, byte maxAddress = 1)
        {
            List<ModbusDeviceInfo> resultDeviceList = new List<ModbusDeviceInfo>();
            var availablePorts = GetPorts();

            if (availablePorts.Count == 0)
            {
                Console.WriteLine("No ports available", this);
                return resultDeviceList;
            }

            foreach (var availablePort in availablePorts)
            {
                // The driver is disconnected before PortName changes, so each port is opened from
                // a disconnected state.
                _modbusDriver.Disconnect();
                _modbusDriver.PortName = availablePort;
                
                try
                {
                    Console.WriteLine(string.Format("Port {0} : Try to connect...", availablePort), this);
                    _modbusDriver.Connect();
                    Console.WriteLine("Connected", this);
                }
                catch (Exception)
                {
                    Console.WriteLine("Port not available");
                    // A port that fails to connect is skipped without probing any address.
                    continue;
                }

                for (byte devAddress = minAddress; devAddress <= maxAddress; devAddress++)
                {
                    try
                    {
                        Console.WriteLine(string.Format("Address: {0} : Try to run modbus command...", devAddress));
                        TestDevice(devAddress);
                        resultDeviceList.Add(new ModbusDeviceInfo(devAddress, availablePort));
                        Console.WriteLine(string.Format("Compatible modbus device is found!"));
                    }
                    catch (Exception)
                    {
                        Console.WriteLine(string.Format("It's not compatible modbus device"));
                    }
                }
            }

            _modbusDriver.Disconnect();
            return resultDeviceList;
        }

        private List<string> GetPorts()
        {
            return _serialPortControl.FindCom();
        }
        
        /// <summary>
        /// Protected and virtual so a subclass can replace the probe. Any exception thrown here
        /// marks the address as not compatible. The read targets register 5 of the given device
        /// address.
        /// </summary>
        protected virtual void TestDevice(byte address)
        {
            _modbusDriver.HoldingRegister.ReadByte(address, 5);
        }        
    }
}
