using System.Xml;

namespace Lorvitor.Licensing
{
  /// <summary>
  /// The machine a licence is bound to: processor id, system hard-drive serial and MAC addresses,
  /// each of them an identifier the licence can be bound by.
  /// </summary>
  public class HardwareInfo
  {
    public HardwareInfo(string cpuId, string hardDriveSerial, MacAddresses macAddresses)
    {
      CpuId = cpuId;
      HardDriveSerial = hardDriveSerial;
      MacAddresses = macAddresses;
    }

    public string CpuId { get; }

    public string HardDriveSerial { get; }

    public MacAddresses MacAddresses { get; }

    /// <summary>
    /// True when the licence's hardware names at least one identifier and every identifier it names
    /// is found on this hardware.
    /// </summary>
    public bool Matches(HardwareInfo licensed)
    {
      var hasMac = licensed.MacAddresses.ToString() != string.Empty;
      if (licensed.CpuId == string.Empty && licensed.HardDriveSerial == string.Empty && !hasMac)
      {
        return false;
      }

      return (licensed.CpuId == string.Empty || licensed.CpuId == CpuId) &&
             (licensed.HardDriveSerial == string.Empty || licensed.HardDriveSerial == HardDriveSerial) &&
             (!hasMac || MacAddresses.Matches(licensed.MacAddresses));
    }

    internal void ExportTo(XmlDocument document, XmlElement parent)
    {
      var pc = document.CreateElement(Schema.Xml.PC);
      parent.AppendChild(pc);
      AppendElement(document, pc, Schema.Xml.Cpu, Schema.Xml.ID, CpuId);
      AppendElement(document, pc, Schema.Xml.HardDrive, Schema.Xml.Serial, HardDriveSerial);
      AppendElement(document, pc, Schema.Xml.Mac, Schema.Xml.Address, MacAddresses.ToString());
    }

    private static void AppendElement(XmlDocument document, XmlElement parent, string name, string attribute, string value)
    {
      var element = document.CreateElement(name);
      element.SetAttribute(attribute, value);
      parent.AppendChild(element);
    }

    /// <summary>
    /// Returns null when the content has no pc element, i.e. the licence is not bound to a machine.
    /// </summary>
    internal static HardwareInfo LoadFrom(XmlNode root)
    {
      var pc = root.SelectSingleNode(Schema.Xml.PC);
      if (pc == null)
      {
        return null;
      }

      string Read(string name, string attribute) => pc.SelectSingleNode($"{name}/@{attribute}")?.Value ?? string.Empty;

      return new HardwareInfo(Read(Schema.Xml.Cpu, Schema.Xml.ID), Read(Schema.Xml.HardDrive, Schema.Xml.Serial),
        MacAddresses.FromString(Read(Schema.Xml.Mac, Schema.Xml.Address)));
    }
  }
}
