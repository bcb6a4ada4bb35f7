/*
 * Runs the Bluetooth helper library against the simulated machine. Each test writes a machine
 * description to a temp JSON file and points STUB_MACHINE at it through UseMachine, then calls
 * BTHelper, BluetoothHelperEx or SerialPortFindTool. The WMI tests also check that every searcher
 * and collection was disposed. Machine.Current reads the file again only when the setting names
 * another path, and GetTempFileName gives a new path each time, so each UseMachine call starts a
 * fresh state. Pairing and port changes made within one test stay visible to that test's later
 * calls.
 */
using System;
using System.Collections;
using System.IO;
using DALNERIX.InterfaceDll.BluetoothHelper;
using InTheHand.Net;
using Xunit;

// The tests share the STUB_MACHINE setting, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DALNERIX.InterfaceDll.BluetoothHelper.Tests
{
    public class BluetoothHelperTests
    {
        /// <summary>
        /// In range and not yet authenticated, so pairing with code 1234 succeeds.
        /// </summary>
        private const string HC05 = """{"Name": "HC-05", "Address": "98D331F5A1B2", "PairingCode": "1234", "InRange": true}""";
        /// <summary>
        /// Authenticated, but InRange is left out and so reads as false, which makes the device out
        /// of range.
        /// </summary>
        private const string Paired = """{"Name": "HC-06", "Address": "98D331F7C3D4", "PairingCode": "0000", "Authenticated": true}""";
        /// <summary>
        /// A plain port whose PNPDeviceID lacks the Bluetooth serial prefix, so it never appears in
        /// QueryBTHPorts.
        /// </summary>
        private const string COM1 = """{"DeviceID": "COM1", "Name": "Communications Port (COM1)", "PNPDeviceID": "ACPI\\PNP0501\\1"}""";

        /// <summary>Points STUB_MACHINE at a new machine file of this test's own.</summary>
        private static void UseMachine(string devices, string ports, bool radio = true)
        {
            string path = Path.GetTempFileName();
            // The $$ raw string keeps single braces as literal JSON and interpolates only {{...}}.
            // The device and port snippets are joined with commas by the callers. Passing radio:
            // false makes the stub's BluetoothClient constructor throw.
            File.WriteAllText(path, $$"""{"Radio": {{(radio ? "true" : "false")}}, "Devices": [{{devices}}], "SerialPorts": [{{ports}}]}""");
            Environment.SetEnvironmentVariable("STUB_MACHINE", path);
        }

        /// <summary>
        /// Builds the same PNPDeviceID shape that the stub's SetServiceState registers, with the
        /// address just before _C00000000, so prepared ports and ports made by pairing look alike.
        /// </summary>
        private static string BluetoothPort(string id, string address) =>
            $$"""{"DeviceID": "{{id}}", "Name": "Standard Serial over Bluetooth link ({{id}})", "PNPDeviceID": "BTHENUM\\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\\7&1&0&{{address}}_C00000000"}""";

        /// <summary>
        /// Scans first because, as the tests below check, name-to-MAC lookup and pairing give "" on
        /// a helper that has not scanned.
        /// </summary>
        private static BluetoothHelperEx Scanned()
        {
            var helper = new BluetoothHelperEx();
            helper.GetBluetoothDevice();
            return helper;
        }

        [Fact]
        public void PlatformSupportFollowsTheRadio()
        {
            UseMachine(HC05, COM1);
            Assert.True(BTHelper.IsPlatformSupportBT());
            UseMachine(HC05, COM1, radio: false);
            Assert.False(BTHelper.IsPlatformSupportBT());
        }

        [Fact]
        public void DiscoveryListsDeviceNames()
        {
            UseMachine(HC05 + "," + Paired, COM1);
            Assert.Equal(new[] { "HC-05", "HC-06" }, new BluetoothHelperEx().GetBluetoothDevice());
        }

        [Fact]
        public void MacLookupFindsScannedNamesOnly()
        {
            UseMachine(HC05, COM1);
            var helper = Scanned();
            Assert.Equal("98D331F5A1B2", helper.GetBluetoothDeviecMac("HC-05"));
            Assert.Equal("", helper.GetBluetoothDeviecMac("HC-99"));
        }

        [Fact]
        public void InRangeOnlyWhenTheDeviceAnswers()
        {
            UseMachine(HC05 + "," + Paired, COM1);
            Assert.True(BTHelper.TestingIfInRange(BluetoothAddress.Parse("98D331F5A1B2")));
            // The HC-06 device is not in range, so the stub's GetServiceRecords throws HostDown,
            // and that comes back as false.
            Assert.False(BTHelper.TestingIfInRange(BluetoothAddress.Parse("98D331F7C3D4")));
        }

        [Fact]
        public void PairingRegistersANewPort()
        {
            UseMachine(HC05, COM1);
            var helper = Scanned();
            // COM1 is already taken, so the lowest free number is 2. The device is named as
            // "name(address)".
            Assert.Equal("COM2", helper.GetBluetoothDeviecCOMInfo("HC-05(98D331F5A1B2)", "1234"));
            Assert.Equal("COM2", BTHelper.QueryBTHPorts()["98D331F5A1B2"]);
            Assert.Contains("Standard Serial over Bluetooth link (COM2)", SerialPortFindTool.GetSerialPort());
        }

        [Fact]
        public void PairingFailsWithAWrongCodeOrAnUnscannedDevice()
        {
            UseMachine(HC05, COM1);
            var helper = new BluetoothHelperEx();
            // The code is correct but no scan has run, so pairing still gives "".
            Assert.Equal("", helper.GetBluetoothDeviecCOMInfo("HC-05(98D331F5A1B2)", "1234"));
            helper.GetBluetoothDevice();
            Assert.Equal("", helper.GetBluetoothDeviecCOMInfo("HC-05(98D331F5A1B2)", "0000"));
            // Neither failed attempt registered a Bluetooth port.
            Assert.Empty(BTHelper.QueryBTHPorts());
        }

        [Fact]
        public void AuthenticatedDeviceSkipsPairingAndGetsItsRegisteredPort()
        {
            UseMachine(Paired, COM1 + "," + BluetoothPort("COM3", "98D331F7C3D4"));
            // The device is already authenticated, so the wrong code is never checked. Single
            // shows that no second port was registered.
            Assert.Equal("COM3", Scanned().GetBluetoothDeviecCOMInfo("HC-06(98D331F7C3D4)", "wrong"));
            Assert.Single(BTHelper.QueryBTHPorts());
        }

        [Fact]
        public void ComPortByAddressNeedsTheWholeAddress()
        {
            UseMachine(HC05, COM1 + "," + BluetoothPort("COM4", "98D331F5A1B2"));
            var helper = new BluetoothHelperEx();
            Assert.Equal("COM4", helper.GetBluetoothDeviecCOMInfo("98D331F5A1B2"));
            // An empty address, a partial address and an address with no port all give "" rather
            // than a prefix match.
            Assert.Equal("", helper.GetBluetoothDeviecCOMInfo(""));
            Assert.Equal("", helper.GetBluetoothDeviecCOMInfo("98D331"));
            Assert.Equal("", helper.GetBluetoothDeviecCOMInfo("001122334455"));
            Assert.Equal(0, Stubs.Machine.Current.OpenWmiHandles);
        }

        [Fact]
        public void BluetoothPortsMapKeepsTheFirstPortOfEachAddress()
        {
            // COM3 and COM5 share one address. Only the first in WMI order is kept, so two
            // addresses give two entries.
            UseMachine("", COM1 + "," + BluetoothPort("COM3", "98D331F5A1B2") + "," + BluetoothPort("COM5", "98D331F5A1B2") + "," + BluetoothPort("COM4", "98D331F7C3D4"));
            Hashtable ports = BTHelper.QueryBTHPorts();
            Assert.Equal(2, ports.Count);
            Assert.Equal("COM3", ports["98D331F5A1B2"]);
            Assert.Equal("COM4", ports["98D331F7C3D4"]);
            Assert.Equal(0, Stubs.Machine.Current.OpenWmiHandles);
        }

        [Fact]
        public void SerialPortNamesKeepOnlyThoseWithCom()
        {
            UseMachine("", COM1 + "," + """{"DeviceID": "LPT1", "Name": "Printer Port (LPT1)", "PNPDeviceID": "ACPI\\PNP0400\\1"}""" + "," + BluetoothPort("COM3", "98D331F5A1B2"));
            // LPT1 is dropped because its Name has no "COM". The order follows the machine's port
            // list.
            Assert.Equal(new[] { "Communications Port (COM1)", "Standard Serial over Bluetooth link (COM3)" }, SerialPortFindTool.GetSerialPort());
            Assert.Equal(0, Stubs.Machine.Current.OpenWmiHandles);
        }
    }
}
