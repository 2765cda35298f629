using System;

namespace Lorvitor.Licensing
{
  /// <summary>
  /// The GUID that identifies a licence.
  /// </summary>
  public class Identifier
  {
    private readonly Guid _value;

    public static Identifier Empty => new Identifier(Guid.Empty);

    /// <summary>
    /// Draws a new random GUID, so every instance made this way differs from the others.
    /// </summary>
    public Identifier() : this(Guid.NewGuid())
    {
    }

    public Identifier(Guid value)
    {
      _value = value;
    }

    /// <summary>
    /// Guid.Parse throws FormatException on malformed text and ArgumentNullException on null.
    /// </summary>
    public static Identifier ParseFrom(string text)
    {
      return new Identifier(Guid.Parse(text));
    }

    public override string ToString()
    {
      return _value.ToString();
    }
  }
}
