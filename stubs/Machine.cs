// Stand-in: the simulated machine behind the stand-ins for 32feet.NET and WMI. It is read from the
// JSON file that the setting STUB_MACHINE names; no setting is a machine with no Bluetooth radio.
// The file is never written: what pairing and port registration change lasts while the process runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Stubs
{
    public class Device
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string PairingCode { get; set; }
        public bool Authenticated { get; set; }
        public bool InRange { get; set; }
    }

    public class SerialPort
    {
        public string DeviceID { get; set; }
        public string Name { get; set; }
        public string PNPDeviceID { get; set; }
    }

    public class Machine
    {
        private static string path;
        private static Machine current = new Machine();

        public bool Radio { get; set; }
        public List<Device> Devices { get; set; } = new List<Device>();
        public List<SerialPort> SerialPorts { get; set; } = new List<SerialPort>();

        /// <summary>WMI searchers and result collections opened and not yet disposed.</summary>
        public int OpenWmiHandles { get; set; }

        /// <summary>The machine that STUB_MACHINE names, read again when the setting names another file.</summary>
        public static Machine Current
        {
            get
            {
                string named = Environment.GetEnvironmentVariable("STUB_MACHINE");
                if (named != path)
                {
                    current = string.IsNullOrEmpty(named) ? new Machine() : JsonSerializer.Deserialize<Machine>(File.ReadAllText(named));
                    path = named;
                }
                return current;
            }
        }

        public Device Find(string address) =>
            Devices.FirstOrDefault(d => string.Equals(d.Address, address, StringComparison.OrdinalIgnoreCase));
    }
}
