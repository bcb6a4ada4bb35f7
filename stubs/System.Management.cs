// Stand-in for the parts of WMI (System.Management) that the library calls, which exists only on
// Windows. Queries are answered from the serial ports of the simulated machine of Machine.cs.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Stubs;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; }
    }

    public class PropertyData
    {
        public object Value { get; init; }
    }

    public class ManagementObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();

        public object GetPropertyValue(string propertyName) => Properties[propertyName].Value;
    }

    /// <summary>A WMI handle, held on the simulated machine until it is disposed.</summary>
    public abstract class WmiHandle : IDisposable
    {
        private Machine machine = Machine.Current;

        protected WmiHandle()
        {
            machine.OpenWmiHandles++;
        }

        public void Dispose()
        {
            if (machine != null)
            {
                machine.OpenWmiHandles--;
                machine = null;
            }
        }
    }

    public class ManagementObjectCollection : WmiHandle, IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> objects;

        public ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementObjectSearcher : WmiHandle
    {
        private readonly string className;

        public ManagementObjectSearcher(SelectQuery query)
        {
            className = query.ClassName;
        }

        /// <summary>Takes a query of the form "select * from ClassName".</summary>
        public ManagementObjectSearcher(string queryString)
        {
            className = queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();
        }

        /// <summary>One object for each serial port of the machine; none for any other class.</summary>
        public ManagementObjectCollection Get()
        {
            if (className != "Win32_SerialPort")
            {
                return new ManagementObjectCollection(new List<ManagementObject>());
            }
            return new ManagementObjectCollection(Machine.Current.SerialPorts.Select(p => new ManagementObject
            {
                Properties =
                {
                    ["DeviceID"] = new PropertyData { Value = p.DeviceID },
                    ["Name"] = new PropertyData { Value = p.Name },
                    ["PNPDeviceID"] = new PropertyData { Value = p.PNPDeviceID },
                },
            }).ToList());
        }
    }
}
