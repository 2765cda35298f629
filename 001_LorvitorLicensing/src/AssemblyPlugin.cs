/*
 * Stores an assembly identifier with an exclusion flag, persisted as an "assembly_plugin" record
 * and ordered by identifier alone. The interface members are implemented explicitly, so callers
 * reach them only through an IDbSerializable or IComparable reference.
 */
using Lorvitor.ComponentModel;

namespace Lorvitor.Licensing
{
  public class AssemblyPlugin : IDbSerializable, System.IComparable<AssemblyPlugin>
  {
    private string _identifier;
    private bool _excluded;

    /// <summary>
    /// Leaves both fields at their defaults for ReadFrom to fill.
    /// </summary>
    public AssemblyPlugin()
    {
    }

    public AssemblyPlugin(string identifier, bool excluded)
    {
      _identifier = identifier;
      _excluded = excluded;
    }

    public string Identifier => _identifier;

    public bool Excluded => _excluded;

    DbSchema IDbSerializable.GetSchema()
    {
      var schema = new DbSchema("licensing", "assembly_plugin");

      schema.AddField("identifier", FieldType.String);
      schema.AddField("excluded", FieldType.Boolean);

      return schema;
    }

    void IDbSerializable.WriteTo(Record record)
    {
      record["identifier"] = _identifier;
      record["excluded"] = _excluded;
    }

    void IDbSerializable.ReadFrom(Record record)
    {
      _identifier = record["identifier"].ToString();
      _excluded = record.Boolean("excluded");
    }

    /// <summary>
    /// Excluded plays no part, so two entries that differ only in that flag compare as 0.
    /// </summary>
    int System.IComparable<AssemblyPlugin>.CompareTo(AssemblyPlugin other)
    {
      return _identifier.CompareTo(other._identifier);
    }
  }
}
