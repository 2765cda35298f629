using System;
using System.Collections.Generic;

namespace Lorvitor.ComponentModel
{
  /// <summary>
  /// The layout of one record kind: its table group and name, its fields and the child record
  /// kinds it owns.
  /// </summary>
  public class DbSchema
  {
    private readonly List<(string Name, FieldType Type, bool Key)> _fields = new List<(string, FieldType, bool)>();
    private readonly List<Type> _children = new List<Type>();

    public DbSchema(string group, string name)
    {
      Group = group;
      Name = name;
    }

    public string Group { get; }

    public string Name { get; }

    public IReadOnlyList<(string Name, FieldType Type, bool Key)> Fields => _fields;

    public IReadOnlyList<Type> Children => _children;

    public void AddField(string name, FieldType type, bool key = false)
    {
      _fields.Add((name, type, key));
    }

    public void HasMany<T>() where T : IDbSerializable
    {
      _children.Add(typeof(T));
    }
  }
}
