/*
 * Binds MAC address selection to the wrapper that reads this machine's real network interfaces.
 */
using System.Net.NetworkInformation;

namespace Lorvitor.Licensing
{
  public class MacAddressSelector : MacAddressSelectorImpl<NetworkInterfaceWrapper>
  {
  }
}
