/*
 * Collects MAC addresses, in a fixed order, from the adapters that T supplies. Loopback and tunnel
 * adapters are dropped, as are MAC strings of four characters or fewer. Non-wireless adapters are
 * listed before wireless ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Lorvitor.Licensing
{
  /// <summary>
  /// The type parameter lets any INetworkInterfaceWrapper with a parameterless constructor supply
  /// the adapters.
  /// </summary>
  public class MacAddressSelectorImpl<T> where T : INetworkInterfaceWrapper, new()
  {
    public MacAddresses GetMACAddresses()
    {
      var virtuals = new List<NetworkAdapter>();
      var wireless = new List<NetworkAdapter>();
      var interfaces = new T().GetAllNetworkInterfaces();

      foreach (var networkInterface in interfaces)
      {
        // The length check drops adapters without a usable address, such as those whose MAC text
        // is empty.
        if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
            networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
            networkInterface.MACAddress.Length <= 4)
        {
          continue;
        }

        if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
        {
          wireless.Add(networkInterface);
        }
        else
        {
          virtuals.Add(networkInterface);
        }
      }

      var addresses = new List<string>();

      addresses.AddRange(GetAddresses(virtuals));
      addresses.AddRange(GetAddresses(wireless));

      return new MacAddresses(addresses.ToArray());
    }

    private IEnumerable<string> GetAddresses(List<NetworkAdapter> adapters)
    {
      // OperationalStatus.Up has the lowest enum value, so running adapters come first, and ties
      // are sorted by MAC text. The first address overall is the one MacAddresses.ToShortHexString
      // returns.
      return adapters.OrderBy(a => a.OperationalStatus).ThenBy(b => b.MACAddress).Select(a => a.MACAddress);
    }
  }
}
