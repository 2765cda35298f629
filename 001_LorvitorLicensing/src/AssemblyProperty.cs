/*
 * Stores a name/value pair, persisted as an "assembly_property" record and ordered by Name, then
 * by Value.
 */
using System;
using Lorvitor.ComponentModel;

namespace Lorvitor.Licensing
{
  public class AssemblyProperty : IComparable<AssemblyProperty>, IDbSerializable
  {
    /// <summary>
    /// Leaves Name and Value null until ReadFrom sets them; CompareTo needs both to be set.
    /// </summary>
    public AssemblyProperty()
    {
    }

    public AssemblyProperty(string name, string value)
    {
      Name = name;
      Value = value;
    }

    public string Name { get; private set; }

    public string Value { get; private set; }

    /// <summary>
    /// For example, ("a","2") against ("a","10") returns a positive result, because values compare
    /// as text and "2" sorts after "10".
    /// </summary>
    public int CompareTo(AssemblyProperty other)
    {
      var result = Name.CompareTo(other.Name);
      if (result != 0)
      {
        return result;
      }

      result = Value.CompareTo(other.Value);
      return result;
    }

    public DbSchema GetSchema()
    {
      var schema = new DbSchema("licensing", "assembly_property");

      schema.AddField("name", FieldType.String);
      schema.AddField("value", FieldType.String);

      return schema;
    }

    public void WriteTo(Record record)
    {
      record["name"] = Name;
      record["value"] = Value;
    }

    public void ReadFrom(Record record)
    {
      Name = record["name"].ToString();
      Value = record["value"].ToString();
    }
  }
}
