// Stand-in for WMI (System.Management) off Windows: only what Program calls, answering Win32_LogicalDisk from System.IO.DriveInfo.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        /// <summary>
        /// Answers the class named after FROM. Win32_LogicalDisk gives one object per drive; a drive
        /// with no medium has no file system, name or sizes, as in WMI.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            int from = query.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
            string wmiClass = from < 0 ? "" : query.Substring(from + 6).Trim();
            if (!wmiClass.Equals("Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only Win32_LogicalDisk can be queried: " + query);

            var disks = new List<ManagementObject>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                var disk = new ManagementObject();
                disk.Properties["DeviceID"] = drive.Name;
                disk.Properties["DriveType"] = (uint)drive.DriveType;
                if (drive.IsReady)
                {
                    disk.Properties["FileSystem"] = drive.DriveFormat;
                    disk.Properties["VolumeName"] = drive.VolumeLabel;
                    disk.Properties["Size"] = (ulong)drive.TotalSize;
                    disk.Properties["FreeSpace"] = (ulong)drive.TotalFreeSpace;
                }
                disks.Add(disk);
            }
            return new ManagementObjectCollection(disks);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        /// <summary>
        /// The property's value, or null for a property the object does not have.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return Properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }
}
