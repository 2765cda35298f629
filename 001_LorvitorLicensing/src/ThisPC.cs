using System;
using System.Management;
using System.Net.NetworkInformation;
using BraneRix.Cryptography;

namespace Lorvitor.Licensing
{
    /// <summary>
    ///     This class handles creation of a working <see cref="HardwareInfo" instance for this machine/>
    /// </summary>
    public static class ThisPC
    {
        /// <summary>
        ///     Checks whether this PC has the specified MAC address or not
        /// </summary>
        /// <param name="address">The MAC address to check</param>
        /// <returns>Returns true if this PC contains such a mac address</returns>
        public static bool HasMACAddress(string address)
        {
            // Comparison is case-insensitive, and separators are removed by Base16.Trim on both
            // sides, so "aa-bb" matches "AABB".
            address = Base16.Trim(address.ToUpper());

            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (Base16.Trim(adapter.GetPhysicalAddress().ToString().ToUpper()).ToUpper().CompareTo(address.ToUpper()) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Gets all MAC addresses
        /// </summary>
        /// <returns>Returns a string of all MAC addresses</returns>
        private static MacAddresses GetMACAddresses()
        {
            var addressSelector = new MacAddressSelector();
            return addressSelector.GetMACAddresses();
        }

        /// <summary>
        ///     Gets the serial number of the hard drive
        /// </summary>
        /// <returns>Hard drive serial number</returns>
        private static string GetHardDriveSerial()
        {
            string serialNumber = null;
            // The system drive letter is taken from the first character of WINDIR, e.g.
            // "C:\Windows" gives "C".
            var windir = Environment.GetEnvironmentVariable("WINDIR");

            if (windir != null)
            {
                var systemDrive = windir.Substring(0, 1);
                var systemDisk = new ManagementObject($"win32_logicaldisk.deviceid=\"{systemDrive}:\"");

                // Get throws for a missing drive; only reading the property is guarded.
                systemDisk.Get();

                try
                {
                    serialNumber = systemDisk["VolumeSerialNumber"].ToString();
                }
                catch
                {
                }
            }
            else
            {
                // Without WINDIR, drives c to z are tried and the first one with a readable serial
                // wins.
                for (var driveName = 'c'; driveName <= 'z'; driveName++)
                {
                    var drive = new ManagementObject($"win32_logicaldisk.deviceid=\"{driveName.ToString()}:\"");

                    drive.Get();

                    try
                    {
                        serialNumber = drive["VolumeSerialNumber"].ToString();
                    }
                    catch
                    {
                        continue;
                    }

                    break;
                }
            }

            // The result is never null, so HardwareInfo always gets a string.
            return serialNumber ?? string.Empty;
        }

        /// <summary>
        ///     Gets processor id of this machine
        /// </summary>
        /// <returns>The processor id</returns>
        private static string GetCPUId()
        {
            string cpuInfo = string.Empty;

            var managementClass = new ManagementClass("Win32_Processor");

            // Keeps the first processor with a non-empty ProcessorId; a null ProcessorId throws
            // here.
            foreach (var identifier in managementClass.GetInstances())
            {
                cpuInfo = identifier.Properties["ProcessorId"].Value.ToString();
                if (!string.IsNullOrEmpty(cpuInfo))
                {
                    break;
                }
            }

            return cpuInfo;
        }

        /// <summary>
        ///     Initializes and fills the local-PC-information structure (<see cref="HardwareInfo" />)
        /// </summary>
        public static readonly HardwareInfo Instance =
            new HardwareInfo(GetCPUId(), GetHardDriveSerial(), GetMACAddresses());
    }
}
