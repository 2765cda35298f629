/*
 * Holds one licensed plugin as an ID, a name and a property array, which it stores through
 * IDbSerializable and orders through CompareTo. GetSchema, WriteTo and ReadFrom must agree on the
 * "guid" and "name" fields and on the many-relation to PluginProperty, since each reads back
 * exactly what the other writes.
 */
using System;
using Lorvitor.ComponentModel;

namespace Lorvitor.Licensing
{
  public class AllowedPlugin : IComparable<AllowedPlugin>, IDbSerializable
  {
    /// <summary>
    /// Chains with empty strings and an empty array, so the instance has no null members until
    /// ReadFrom fills it.
    /// </summary>
    public AllowedPlugin()
      : this(string.Empty, string.Empty, new PluginProperty[] {})
    {
    }

    public AllowedPlugin(string id, string name, params PluginProperty[] properties)
    {
      ID = id;
      Name = name;
      Properties = properties;
    }

    public string ID { get; private set; }

    public string Name { get; private set; }

    public PluginProperty[] Properties { get; private set; }

    public DbSchema GetSchema()
    {
      var schema = new DbSchema("licensing", "plugin");

      schema.AddField("guid", FieldType.String, true);
      schema.AddField("name", FieldType.String);
      schema.HasMany<PluginProperty>();

      return schema;
    }

    public void WriteTo(Record record)
    {
      record["guid"] = ID;
      record["name"] = Name;
      record.WriteMany(Properties);
    }

    public void ReadFrom(Record record)
    {
      ID = record["guid"].ToString();
      Name = record["name"].ToString();
      Properties = record.ReadMany<PluginProperty>();
    }

    /// <summary>
    /// Orders by ID, then by property count, then by properties pairwise. Name is not compared, so
    /// two plugins that differ only in name compare as 0.
    /// </summary>
    public int CompareTo(AllowedPlugin other)
    {
      var result = ID.CompareTo(other.ID);

      if (result != 0)
      {
        return result;
      }

      // For example, equal IDs with 2 and 3 properties return a negative result before any
      // property is looked at.
      result = Properties.Length.CompareTo(other.Properties.Length);

      if (result != 0)
      {
        return result;
      }

      for (var i = 0; i < Properties.Length; ++i)
      {
        result = Properties[i].CompareTo(other.Properties[i]);

        if (result != 0)
        {
          return result;
        }
      }

      return result;
    }
  }
}
