// Stand-in for the parts of 32feet.NET 3.x (InTheHand.Net) that the library calls. There is no radio
// here: every call works on the simulated machine of Machine.cs.
using System;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;
using Stubs;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly ulong address;

        private BluetoothAddress(ulong address)
        {
            this.address = address;
        }

        /// <summary>Reads 12 hex digits with no separators.</summary>
        public static BluetoothAddress Parse(string bluetoothString) =>
            new BluetoothAddress(ulong.Parse(bluetoothString, NumberStyles.HexNumber));

        public override string ToString() => address.ToString("X12");
    }
}

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        Connectable,
    }

    public class BluetoothRadio
    {
        public static BluetoothRadio PrimaryRadio => Machine.Current.Radio ? new BluetoothRadio() : null;

        /// <summary>
        /// Setting Mode changes nothing in this stub; in 32feet.NET it switches the radio's mode.
        /// </summary>
        public RadioMode Mode { get; set; }
    }

    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public static class BluetoothSecurity
    {
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            Device known = Machine.Current.Find(device.ToString());
            if (known == null || !known.InRange || known.PairingCode != pin)
            {
                return false;
            }
            known.Authenticated = true;
            return true;
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient
    {
        public BluetoothClient()
        {
            if (!Machine.Current.Radio)
            {
                throw new PlatformNotSupportedException("No Bluetooth radio on this machine.");
            }
        }

        public BluetoothDeviceInfo[] DiscoverDevices() =>
            Machine.Current.Devices.Select(d => new BluetoothDeviceInfo(BluetoothAddress.Parse(d.Address))).ToArray();

        /// <summary>
        /// Close does nothing in this stub; in 32feet.NET it closes the client and frees its
        /// connection.
        /// </summary>
        public void Close()
        {
        }
    }

    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
        }

        public BluetoothAddress DeviceAddress { get; }

        private Device Device => Machine.Current.Find(DeviceAddress.ToString());

        public string DeviceName => Device?.Name;

        public bool Authenticated => Device?.Authenticated == true;

        /// <summary>Completes when the device answers, that is when it is in range; the records themselves are not simulated.</summary>
        public void GetServiceRecords(Guid service)
        {
            if (Device?.InRange != true)
            {
                throw new SocketException((int)SocketError.HostDown);
            }
        }

        /// <summary>Switching the serial port service on registers the device's virtual COM port, the lowest free COMn.</summary>
        public void SetServiceState(Guid service, bool state)
        {
            if (!state || service != BluetoothService.SerialPort)
            {
                return;
            }
            var ports = Machine.Current.SerialPorts;
            int n = 1;
            while (ports.Any(p => p.DeviceID == "COM" + n))
            {
                n++;
            }
            ports.Add(new Stubs.SerialPort
            {
                DeviceID = "COM" + n,
                Name = $"Standard Serial over Bluetooth link (COM{n})",
                PNPDeviceID = $@"BTHENUM\{{00001101-0000-1000-8000-00805F9B34FB}}_LOCALMFG&0002\7&1&0&{DeviceAddress}_C00000000",
            });
        }
    }
}
