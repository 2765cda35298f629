/*
 * Holds a list of MAC address strings that round-trips through a ';'-joined string and can be
 * matched against another list.
 */
using System.Linq;

namespace Lorvitor.Licensing
{
  public class MacAddresses
  {
    private const char Seperator = ';';

    private System.Collections.Generic.List<string> _content;

    /// <summary>
    /// An empty input yields one empty entry rather than an empty list.
    /// </summary>
    internal static MacAddresses FromString(string addresses)
    {
      return new MacAddresses(addresses.Split(Seperator));
    }

    public MacAddresses(params string[] addresses)
    {
      _content = new System.Collections.Generic.List<string>(addresses);
    }

    public string ToShortHexString()
    {
      // Returns the first address, or an empty string when there is none.
      return _content.Count > 0
        ? _content[0]
        : string.Empty;
    }

    public override string ToString()
    {
      return string.Join(Seperator.ToString(), _content.ToArray());
    }

    /// <summary>
    /// True when at least one address appears in both lists; two empty lists give false.
    /// </summary>
    public bool Matches(MacAddresses other)
    {
      return other._content.Any(mac => _content.Any(local => mac.CompareTo(local) == 0));
    }
  }
}
