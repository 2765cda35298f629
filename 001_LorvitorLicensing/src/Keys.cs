/*
 * Keeps license keys in a dictionary by UID, so adding a key with an existing UID replaces the old
 * one. Keys come in through the constructors, Add and LoadFrom. They go out through enumeration
 * and through ExportTo as "keys/key" elements with "guid" and "value" attributes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Lorvitor.Licensing
{
  public class Keys : IEnumerable<Key>, IComparable<Keys>
  {
    private Dictionary<string, Key> _content;

    public Keys()
    {
      _content = new Dictionary<string, Key>();
    }

    /// <summary>
    /// When a UID repeats in the sequence, the later key overwrites the earlier one.
    /// </summary>
    public Keys(IEnumerable<Key> keys)
      : this()
    {
      foreach (var key in keys)
      {
        _content[key.UID] = key;
      }
    }

    /// <summary>
    /// Clones each Key, so the copy's dictionary holds its own Key objects.
    /// </summary>
    public Keys(Keys src)
    {
      _content = new Dictionary<string, Key>();

      foreach (var key in src._content.Keys)
      {
        _content[key] = src._content[key].Clone();
      }
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown UID; check with Contains first.
    /// </summary>
    public Key this[string uid] => _content[uid];

    internal bool Contains(string uid)
    {
      return _content.ContainsKey(uid);
    }

    public void Add(string uid, string value)
    {
      _content[uid] = new Key(uid, value);
    }

    public void Add(Key key)
    {
      _content[key.UID] = key;
    }

    public int Count => _content.Count;

    internal void ExportTo(XmlDocument document, XmlElement parent)
    {
      // An empty set writes no "keys" element, and LoadFrom reads that as no keys.
      if (_content.Count > 0)
      {
        var node = document.CreateElement("keys");
        parent.AppendChild(node);

        foreach (var key in _content.Values)
        {
          var childNode = document.CreateElement("key");
          var childNodeAttr1 = document.CreateAttribute("guid");
          childNodeAttr1.Value = key.UID;
          childNode.Attributes.Append(childNodeAttr1);
          var childNodeAttr2 = document.CreateAttribute("value");
          childNodeAttr2.Value = key.Value;
          childNode.Attributes.Append(childNodeAttr2);

          node.AppendChild(childNode);
        }
      }
    }

    /// <summary>
    /// Merges into the existing content, and loaded values overwrite keys with the same UID. A key
    /// element that lacks either attribute throws when Value is read.
    /// </summary>
    internal void LoadFrom(XmlNode root)
    {
      var nodes = root.SelectNodes("./keys/key");

      if (nodes != null)
      {
        foreach (XmlNode node in nodes)
        {
          var uid = node.Attributes["guid"].Value;
          var value = node.Attributes["value"].Value;

          _content[uid] = new Key(uid, value);
        }
      }
    }

    public IEnumerator<Key> GetEnumerator()
    {
      return _content.Values.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return _content.Values.GetEnumerator();
    }

    /// <summary>
    /// Compares counts first, then each of this set's UIDs. A UID missing from the other set gives
    /// 1; otherwise the values are compared as text. For example, {a:"x"} against {b:"x"} returns
    /// 1, and so does {b:"x"} against {a:"x"}.
    /// </summary>
    public int CompareTo(Keys other)
    {
      var result = _content.Keys.Count.CompareTo(other._content.Keys.Count);

      if (result != 0)
      {
        return result;
      }

      foreach (var key in _content.Keys)
      {
        if (!other._content.ContainsKey(key))
        {
          result = 1;
        }
        else
        {
          result = _content[key].Value.CompareTo(other._content[key].Value);
        }

        if (result != 0)
        {
          break;
        }
      }

      return result;
    }
  }
}
