/*
 * Holds three strings for one USB device, its device identifier, plug-and-play identifier and
 * description, which stay fixed once built because only the constructor sets them.
 */
using System.ComponentModel;
using System.Management;

namespace Lorvitor.Licensing
{
    public class USBDeviceInfo
    {
        /// <summary>
        /// Stores each argument as given, with no check for null or empty strings.
        /// </summary>
        public USBDeviceInfo(string deviceID, string pnpDeviceID, string description) 
        {
            this.DeviceID = deviceID;
            this.PnpDeviceID = pnpDeviceID;
            this.Description = description;
        }
        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string Description { get; private set; }
    }
}
