using System;
using System.Linq;
using System.Xml;

namespace Lorvitor.Licensing
{
  /// <summary>
  /// The signature over a licence's content element; a master signature is marked type="master".
  /// </summary>
  public class Signature : IComparable<Signature>
  {
    private readonly byte[] _content;

    public static Signature Empty => new Signature(Array.Empty<byte>(), false);

    public Signature(byte[] content, bool isMaster)
    {
      _content = content;
      IsMaster = isMaster;
    }

    /// <summary>
    /// Reads a signature element written by <see cref="LicenseData" />; a missing element gives an
    /// empty signature.
    /// </summary>
    public Signature(XmlNode node)
      : this(node == null ? Array.Empty<byte>() : FromString(node.InnerText.Trim()),
        node?.Attributes?["type"]?.Value == "master")
    {
    }

    public bool IsEmpty => _content.Length == 0;

    public bool IsMaster { get; }

    internal byte[] Content => _content;

    /// <summary>
    /// Accepts both the Base64 text of <see cref="ToString" /> and the hex text of
    /// <see cref="ToOldStyleString" />.
    /// </summary>
    public static byte[] FromString(string text)
    {
      return text.Length % 2 == 0 && text.All(Uri.IsHexDigit)
        ? Convert.FromHexString(text)
        : Convert.FromBase64String(text);
    }

    public string ToOldStyleString()
    {
      return Convert.ToHexString(_content);
    }

    public override string ToString()
    {
      return Convert.ToBase64String(_content);
    }

    public int CompareTo(Signature other)
    {
      var result = IsMaster.CompareTo(other.IsMaster);
      return result != 0 ? result : ((ReadOnlySpan<byte>) _content).SequenceCompareTo(other._content);
    }
  }
}
