/*
 * An immutable snapshot of one network interface's MAC text, operational status and interface
 * type, so that filtering and ordering work on plain values.
 */
using System.Net.NetworkInformation;

namespace Lorvitor.Licensing
{
  public class NetworkAdapter
  {
    public string MACAddress { get; private set; }
    public OperationalStatus OperationalStatus { get; private set; }
    public NetworkInterfaceType NetworkInterfaceType { get; private set; }

    public NetworkAdapter(string mac, OperationalStatus operationalStatus, NetworkInterfaceType networkInterfaceType)
    {
      MACAddress = mac;
      OperationalStatus = operationalStatus;
      NetworkInterfaceType = networkInterfaceType;
    }
  }
}
