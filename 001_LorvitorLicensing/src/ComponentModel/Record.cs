using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorvitor.ComponentModel
{
  /// <summary>
  /// One in-memory record: field values by name, and child records kept per child type. An unset
  /// field reads as <see cref="DBNull.Value" />, whose text is empty.
  /// </summary>
  public class Record
  {
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    private readonly Dictionary<Type, List<Record>> _children = new Dictionary<Type, List<Record>>();

    public object this[string field]
    {
      get => _values.TryGetValue(field, out var value) && value != null ? value : DBNull.Value;
      set => _values[field] = value;
    }

    /// <summary>
    /// An unset field reads as false.
    /// </summary>
    public bool Boolean(string field)
    {
      return this[field] is bool value && value;
    }

    public void WriteMany<T>(IEnumerable<T> items) where T : IDbSerializable
    {
      if (!_children.TryGetValue(typeof(T), out var records))
      {
        _children[typeof(T)] = records = new List<Record>();
      }

      foreach (var item in items)
      {
        var record = new Record();
        item.WriteTo(record);
        records.Add(record);
      }
    }

    public List<T> ChildRecordsAsObjects<T>() where T : IDbSerializable, new()
    {
      var items = new List<T>();
      if (_children.TryGetValue(typeof(T), out var records))
      {
        foreach (var record in records)
        {
          var item = new T();
          item.ReadFrom(record);
          items.Add(item);
        }
      }

      return items;
    }

    public T[] ReadMany<T>() where T : IDbSerializable, new()
    {
      return ChildRecordsAsObjects<T>().ToArray();
    }
  }
}
