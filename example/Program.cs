// Usage: dotnet run --project example -- <device name> <pairing code>
using System.Collections;
using DALNERIX.InterfaceDll.BluetoothHelper;
using InTheHand.Net;

string name = args[0], code = args[1];

bool supported = BTHelper.IsPlatformSupportBT();
Console.WriteLine($"Platform supports Bluetooth: {supported}");
if (!supported)
{
    return;
}

var helper = new BluetoothHelperEx();
// The scan must come before any MAC lookup, since lookups only find names from the helper's own
// scan.
foreach (string device in helper.GetBluetoothDevice())
{
    string mac = helper.GetBluetoothDeviecMac(device);
    Console.WriteLine($"Found {device} at {mac}, in range: {BTHelper.TestingIfInRange(BluetoothAddress.Parse(mac))}");
}

string address = helper.GetBluetoothDeviecMac(name);
// The "name(address)" form pairs with the code when needed and returns the COM port, or "" on
// failure.
Console.WriteLine($"Pairing {name}({address}) with {code}: COM port '{helper.GetBluetoothDeviecCOMInfo($"{name}({address})", code)}'");
// The address-only overload just looks up an already registered port.
Console.WriteLine($"COM port of {address}: '{helper.GetBluetoothDeviecCOMInfo(address)}'");

// Maps each Bluetooth address to its first COM port.
foreach (DictionaryEntry port in BTHelper.QueryBTHPorts())
{
    Console.WriteLine($"Bluetooth port of {port.Key}: {port.Value}");
}
Console.WriteLine($"Serial ports: {string.Join(", ", SerialPortFindTool.GetSerialPort())}");
