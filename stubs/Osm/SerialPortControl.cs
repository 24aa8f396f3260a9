// Stands in for the maker's OsmControl library: lists the serial ports to search.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace OsmControl
{
    public class SerialPortControl
    {
        /// <summary>
        /// The ports the system lists, then those named in SERIAL_PORTS, such as a pseudo-terminal.
        /// </summary>
        public List<string> FindCom()
        {
            var ports = new List<string>(SerialPort.GetPortNames());
            var namedPorts = Environment.GetEnvironmentVariable("SERIAL_PORTS");
            if (!string.IsNullOrEmpty(namedPorts))
                ports.AddRange(namedPorts.Split(Path.PathSeparator));
            return ports;
        }
    }
}
