/*
 * Holds an optional expiry day that is read from and written to an "expiration" XML element and
 * converts to DateTime?. Both Set overloads drop the time of day, so only the date is kept.
 */
using System;
using System.Xml;

namespace Lorvitor.Licensing
{
  public class ExpirationDate
  {
    private DateTime? _expirationDate;

    internal void ExportTo(XmlDocument document, XmlElement parent)
    {
      // An unset date writes no element, and LoadFrom reads that back as unset.
      if (_expirationDate == null)
        return;

      var node = document.CreateElement("expiration");
      node.InnerText = _expirationDate.Value.ToString("yyyy-MM-dd");
      parent.AppendChild(node);
    }

    internal static ExpirationDate LoadFrom(XmlNode content)
    {
      var result = new ExpirationDate();

      var node = content.SelectSingleNode("./expiration");

      if (node == null)
      {
        return result;
      }

      // Text that DateTime.Parse cannot read throws a FormatException.
      result.Set(DateTime.Parse(node.InnerText));

      return result;
    }

    /// <summary>
    /// The argument must not be null, because the field is read from it directly.
    /// </summary>
    public static implicit operator DateTime?(ExpirationDate date)
    {
      return date._expirationDate;
    }

    public bool IsSet => _expirationDate != null;

    public void Set(DateTime expirationDate)
    {
      _expirationDate = new DateTime(expirationDate.Year, expirationDate.Month, expirationDate.Day);
    }

    /// <summary>
    /// For example, 36 hours added to 20:00 today gives 08:00 two days later, which is stored as
    /// that date at midnight.
    /// </summary>
    public void Set(TimeSpan duration)
    {
      var expirationDate = DateTime.Now + duration;

      Set(expirationDate);
    }
  }
}
