// Plain stand-in for the UsbEject library, which talks to the Windows device manager: the volumes are the
// removable drives that the system lists, each marked as USB, and ejecting does nothing.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UsbEject
{
    public class Volume
    {
        public Volume(string logicalDrive)
        {
            LogicalDrive = logicalDrive;
        }

        public bool IsUsb => true;

        /// <summary>The drive letter and colon, such as "E:".</summary>
        public string LogicalDrive { get; }

        public void Eject(bool allowUI)
        {
        }
    }

    public class VolumeDeviceClass
    {
        public List<Volume> Devices =>
            DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .Select(d => new Volume(d.Name.Substring(0, 2)))
                .ToList();
    }
}
