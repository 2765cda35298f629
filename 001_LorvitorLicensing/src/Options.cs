using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Lorvitor.Licensing
{
  /// <summary>
  /// The options of a licence, indexed by id; adding an existing id replaces the earlier option.
  /// </summary>
  public class Options : IEnumerable<Option>, IComparable<Options>
  {
    /// <summary>
    /// Sorted by id, so export, enumeration and CompareTo all walk options in ascending id order.
    /// </summary>
    private readonly SortedDictionary<int, Option> _content = new SortedDictionary<int, Option>();

    public Options()
    {
    }

    public Options(IEnumerable<Option> options)
    {
      foreach (var option in options)
      {
        Add(option);
      }
    }

    /// <summary>
    /// Null for an unknown id.
    /// </summary>
    public Option this[int id] => _content.TryGetValue(id, out var option) ? option : null;

    public int Count => _content.Count;

    public void Add(Option option)
    {
      // An option with an existing id silently replaces the stored one.
      _content[option.Id] = option;
    }

    /// <summary>
    /// Nothing is written when empty, as for keys.
    /// </summary>
    internal void ExportTo(XmlDocument document, XmlElement parent)
    {
      if (_content.Count > 0)
      {
        var node = document.CreateElement(Schema.Xml.Options);
        parent.AppendChild(node);
        foreach (var option in _content.Values)
        {
          option.ExportTo(document, node);
        }
      }
    }

    internal void LoadFrom(XmlNode root)
    {
      // Only Options elements directly under root are read; loaded options are added to what is
      // already held.
      foreach (XmlNode node in root.SelectNodes($"./{Schema.Xml.Options}/{Schema.Xml.Option}"))
      {
        Add(Option.LoadFrom(node));
      }
    }

    public IEnumerator<Option> GetEnumerator()
    {
      return _content.Values.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public int CompareTo(Options other)
    {
      // Counts are compared first, so the element loop runs only when both sides have the same
      // size.
      var result = _content.Count.CompareTo(other._content.Count);
      using (var mine = GetEnumerator())
      using (var theirs = other.GetEnumerator())
      {
        // Stops at the first non-zero result; equal counts make both enumerators end together.
        while (result == 0 && mine.MoveNext() && theirs.MoveNext())
        {
          result = mine.Current.CompareTo(theirs.Current);
        }
      }

      return result;
    }
  }
}
