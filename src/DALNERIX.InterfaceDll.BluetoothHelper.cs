/*
 * Finds nearby Bluetooth devices, pairs with one when needed, and finds the Windows serial (COM)
 * port tied to it by reading WMI Win32_SerialPort entries whose PNP device ID starts with BTHENUM.
 * BluetoothHelperEx keeps the result of its last discovery in a private list. Its name-based
 * lookups search only that list, so GetBluetoothDevice must run first or they return empty
 * strings. BTHelper holds static checks and the WMI queries that turn an address into a port name.
 * SerialPortFindTool separately lists WMI serial port names that contain "COM".
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Sockets;

namespace DALNERIX.InterfaceDll.BluetoothHelper
{
    public class BluetoothHelperEx
    {
        /// <summary>
        /// Created once in the constructor and reused for every discovery; nothing in this class
        /// closes it.
        /// </summary>
        public BluetoothClient bluetoothClient;
        /// <summary>
        /// Filled only by GetBluetoothDevice and read by both lookup methods, so they see only the
        /// latest discovery.
        /// </summary>
        private List<BluetoothDeviceInfo> BluetoothDeviceInfos;
        public BluetoothHelperEx()
        {
            bluetoothClient = new BluetoothClient();
            BluetoothDeviceInfos = new List<BluetoothDeviceInfo>();
        }
        /// <summary>
        /// Each call replaces the cached devices with a fresh discovery and returns their names in
        /// discovery order. Names can repeat when devices share a name.
        /// </summary>
        public List<string> GetBluetoothDevice()
        {
            List<string> devicelist = new List<string>();
            // Puts the primary radio in connectable mode on every call, before discovery starts.
            BluetoothRadio.PrimaryRadio.Mode = RadioMode.Connectable;
            // Cleared before discovery, so a null result leaves the cache empty rather than
            // holding stale devices.
            BluetoothDeviceInfos.Clear();
            var devices = bluetoothClient.DiscoverDevices();
            if (devices == null)
            {
                return devicelist;
            }
            else
            {
                BluetoothDeviceInfos.AddRange(devices);
            }
            devicelist.AddRange(devices.Select(s => s.DeviceName));
            return devicelist;
        }
        /// <summary>
        /// Matches on the exact device name, and the first cached match wins if names repeat.
        /// Returns an empty string when nothing matches, including before any discovery.
        /// </summary>
        public string GetBluetoothDeviecMac(string bluetoothname)
        {
            BluetoothDeviceInfo deviceInfo = BluetoothDeviceInfos?.FirstOrDefault(f => f.DeviceName == bluetoothname);
            if (deviceInfo is null)
            {
                return string.Empty;
            }

            return deviceInfo.DeviceAddress.ToString();

        }

        /// <summary>
        /// Hands the address straight to the WMI lookup. An empty result means no BTHENUM port
        /// carries that address.
        /// </summary>
        public string GetBluetoothDeviecCOMInfo(string bluetoothmac)
        {
            return BTHelper.QueryBTHPorts(bluetoothmac);
        }

        /// <summary>
        /// Unlike GetBluetoothDeviecMac, the key is the display form "Name(Address)". For example,
        /// a device named Scanner whose address text is A matches only "Scanner(A)". Returns an
        /// empty string when the device isn't cached, when pairing fails, or when no port is found.
        /// </summary>
        public string GetBluetoothDeviecCOMInfo(string bluetoothname, string pairingcode)
        {
            string com = string.Empty;
            BluetoothDeviceInfo deviceInfo = BluetoothDeviceInfos?.FirstOrDefault(f => $"{f.DeviceName}({f.DeviceAddress})" == bluetoothname);
            if (deviceInfo is null)
            {
                return com;
            }

            // An already authenticated device skips pairing, and its port is looked up at once.
            if (deviceInfo.Authenticated)
            {
                com = BTHelper.QueryBTHPorts(deviceInfo.DeviceAddress.ToString());
            }
            else
            {
                // Pairs using the caller's code. On failure the method returns the empty string
                // and doesn't enable any service.
                if (!BluetoothSecurity.PairRequest(deviceInfo.DeviceAddress, pairingcode))
                {
                    var message = String.Format("Error: Can not pair to Device {0}({1})!", deviceInfo.DeviceName, deviceInfo.DeviceAddress.ToString());
                    return com;
                }
                // Activate service to register virtual serial port
                deviceInfo.SetServiceState(BluetoothService.SerialPort, true);

                // Runs right after the service is enabled, so it finds only a port that WMI
                // already lists at that moment. Otherwise the result is empty.
                com = BTHelper.QueryBTHPorts(deviceInfo.DeviceAddress.ToString());
            }
            return com;
        }
    }

    public class BTHelper
    {
        /// <summary>
        /// check platform support bluetooth or not
        /// </summary>
        /// <returns></returns>
        public static bool IsPlatformSupportBT()
        {
            // Creating a client is the probe. Only PlatformNotSupportedException gives false;
            // other exceptions reach the caller. On success the client is closed at once.
            BluetoothClient bluetooth;
            try
            {
                bluetooth = new BluetoothClient();
            }
            catch (PlatformNotSupportedException)
            {
                return false;
            }
            bluetooth.Close();
            return true;
        }

        /// <summary>
        /// check bt device is reachable
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        public static bool TestingIfInRange(BluetoothAddress addr)
        {
            // The device counts as reachable when a service record query for the GUID below
            // finishes without a SocketException. The records themselves are discarded, and other
            // exceptions reach the caller.
            bool flag = false;
            Guid obexObjectPushServiceClassId = new Guid("{F13F471D-47CB-41d6-9609-BAD0690BF891}");
            BluetoothDeviceInfo deviceInfo = new BluetoothDeviceInfo(addr);

            try
            {
                deviceInfo.GetServiceRecords(obexObjectPushServiceClassId);
                flag = true;
            }
            catch (SocketException)
            {
                flag = false;
            }

            return flag;
        }

        /// <summary>
        /// Query all the windows 10 platform bluetooth ports
        /// </summary>
        public static Hashtable QueryBTHPorts()
        {
            using ManagementObjectSearcher mobjSearcher = new ManagementObjectSearcher(new SelectQuery("Win32_SerialPort"));
            using ManagementObjectCollection mobjResults = mobjSearcher.Get();
            // Maps the address text taken from the PNP ID to the port's DeviceID. When several
            // ports share an address, the first one enumerated is kept.
            Hashtable ht = new Hashtable();
            foreach (ManagementObject mObj in mobjResults)
            {
                string ports = mObj.GetPropertyValue("DeviceID").ToString();
                string pnpid = mObj.GetPropertyValue("PNPDeviceID").ToString();
                if (pnpid.StartsWith("BTHENUM"))
                {
                    // If the ID has no '&', LastIndexOf gives -1, so the address is read from
                    // index 0.
                    int sp = pnpid.LastIndexOf('&');
                    // The Bluetooth address is read as the 12 characters after the last '&' in the
                    // PNP ID, so the ID must have at least 12 characters after that '&'. Otherwise
                    // Substring throws, and nothing here catches it.
                    string bdaddr = pnpid.Substring(sp + 1, 12);//bluetooth address
                    // Checked before Add, because Hashtable.Add throws on a key that is already
                    // present.
                    if (!ht.Contains(bdaddr))
                    {
                        ht.Add(bdaddr, ports);
                    }
                }
            }
            return ht;
        }

        public static string QueryBTHPorts(string bluetoothaddr)
        {
            using ManagementObjectSearcher mobjSearcher = new ManagementObjectSearcher(new SelectQuery("Win32_SerialPort"));
            using ManagementObjectCollection mobjResults = mobjSearcher.Get();
            // Stays empty unless a BTHENUM entry's address text equals the argument.
            var port = string.Empty;
            foreach (ManagementObject mObj in mobjResults)
            {
                string ports = mObj.GetPropertyValue("DeviceID").ToString();
                string pnpid = mObj.GetPropertyValue("PNPDeviceID").ToString();
                if (pnpid.StartsWith("BTHENUM"))
                {
                    int sp = pnpid.LastIndexOf('&');
                    string bdaddr = pnpid.Substring(sp + 1, 12);//bluetooth address
                    // bluetoothaddr must equal the address in the PNP ID text: 12 hex digits with
                    // no separators, in matching case. Only the first matching port is returned;
                    // if none match, the result is empty.
                    if (bdaddr == bluetoothaddr)
                    {
                        port = ports;
                        break;
                    }
                }
            }
            return port;
        }
    }

    /// <summary>
    /// Lists serial ports by name from WMI, without any Bluetooth filtering.
    /// </summary>
    public class SerialPortFindTool
    {
        /// <summary>
        /// Each member's name is used as a WMI class name in the query text, through the enum's
        /// string form; only Win32_SerialPort is used here.
        /// </summary>
        private enum HardwareEnum
        {

            // 硬件
            Win32_Processor, // CPU 处理器

            Win32_PhysicalMemory, // 物理内存条

            Win32_Keyboard, // 键盘

            Win32_PointingDevice, // 点输入设备，包括鼠标。

            Win32_FloppyDrive, // 软盘驱动器

            Win32_DiskDrive, // 硬盘驱动器

            Win32_CDROMDrive, // 光盘驱动器

            Win32_BaseBoard, // 主板

            Win32_BIOS, // BIOS 芯片

            Win32_ParallelPort, // 并口

            Win32_SerialPort, // 串口

            Win32_SerialPortConfiguration, // 串口配置

            Win32_SoundDevice, // 多媒体设置，一般指声卡。

            Win32_SystemSlot, // 主板插槽 (ISA & PCI & AGP)

            Win32_USBController, // USB 控制器

            Win32_NetworkAdapter, // 网络适配器

            Win32_NetworkAdapterConfiguration, // 网络适配器设置

            Win32_Printer, // 打印机

            Win32_PrinterConfiguration, // 打印机设置

            Win32_PrintJob, // 打印机任务

            Win32_TCPIPPrinterPort, // 打印机端口

            Win32_POTSModem, // MODEM

            Win32_POTSModemToSerialPort, // MODEM 端口

            Win32_DesktopMonitor, // 显示器

            Win32_DisplayConfiguration, // 显卡

            Win32_DisplayControllerConfiguration, // 显卡设置

            Win32_VideoController, // 显卡细节。

            Win32_VideoSettings, // 显卡支持的显示模式。

            // 操作系统
            Win32_TimeZone, // 时区

            Win32_SystemDriver, // 驱动程序

            Win32_DiskPartition, // 磁盘分区

            Win32_LogicalDisk, // 逻辑磁盘

            Win32_LogicalDiskToPartition, // 逻辑磁盘所在分区及始末位置。

            Win32_LogicalMemoryConfiguration, // 逻辑内存配置

            Win32_PageFile, // 系统页文件信息

            Win32_PageFileSetting, // 页文件设置

            Win32_BootConfiguration, // 系统启动配置

            Win32_ComputerSystem, // 计算机信息简要

            Win32_OperatingSystem, // 操作系统信息

            Win32_StartupCommand, // 系统自动启动程序

            Win32_Service, // 系统安装的服务

            Win32_Group, // 系统管理组

            Win32_GroupUser, // 系统组帐号

            Win32_UserAccount, // 用户帐号

            Win32_Process, // 系统进程

            Win32_Thread, // 系统线程

            Win32_Share, // 共享

            Win32_NetworkClient, // 已安装的网络客户端

            Win32_NetworkProtocol, // 已安装的网络协议

            Win32_PnPEntity, //all device
        }

        /// <summary>
        /// 获取硬件信息
        /// </summary>
        /// <param name="hardType"></param>
        /// <param name="propKey"></param>
        /// <returns></returns>
        private static string[] MulGetHardwareInfo(HardwareEnum hardType, string propKey)
        {
            // Collects matches as the query runs, so the catch below can still return the ones
            // found before a failure.
            List<string> strs = new List<string>();
            try
            {
                // Concatenating the enum gives its member name, e.g. "select * from
                // Win32_SerialPort".
                using (var searcher = new ManagementObjectSearcher("select * from " + hardType))
                {
                    using var hardInfos = searcher.Get();
                    foreach (var hardInfo in hardInfos)
                    {
                        // Null property values are skipped and not added.
                        if (hardInfo.Properties[propKey].Value != null)
                        {
                            // The Contains check is ordinal and case-sensitive, so "com" in lower
                            // case does not match.
                            if (hardInfo.Properties[propKey].Value.ToString().Contains("COM"))
                            {
                                strs.Add(hardInfo.Properties[propKey].Value.ToString());

                            }
                        }
                    }
                }
                return strs.ToArray();
            }
            catch
            {
                // Any exception, including a bad property key, returns the matches gathered so far
                // instead of throwing, and that may be an empty array.
                return strs.ToArray();
            }
        }

        /// <summary>
        /// 获取串口名称
        /// </summary>
        /// <returns></returns>
        public static string[] GetSerialPort()
        {
            // Returns every Name value that contains "COM", for example one ending in "(COM3)", in
            // WMI enumeration order.
            return MulGetHardwareInfo(HardwareEnum.Win32_SerialPort, "Name");
        }
    }
}
