/*
 * Reads the machine's network interfaces and turns each one into a NetworkAdapter.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Lorvitor.Licensing
{
  public class NetworkInterfaceWrapper : INetworkInterfaceWrapper
  {
    public NetworkAdapter[] GetAllNetworkInterfaces()
    {
      var list = new List<NetworkAdapter>();

      foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
      {
        // reject network interfaces that include "usb" in the description  
        if (Regex.IsMatch(networkInterface.Description, "^.*usb.*$", RegexOptions.IgnoreCase))
        {
          continue;
        }

        // The MAC text is the hex string that PhysicalAddress.ToString gives, with no separators;
        // for example, a six-byte address gives twelve characters.
        list.Add(new NetworkAdapter(networkInterface.GetPhysicalAddress().ToString(), networkInterface.OperationalStatus,
          networkInterface.NetworkInterfaceType));
      }

      return list.ToArray();
    }
  }
}
