/*
 * Holds one license key as a UID and a value, persisted as a "key" record whose "identifier" field
 * carries the UID. The interface members are explicit, so database code calls them through
 * IDbSerializable.
 */
using Lorvitor.ComponentModel;

namespace Lorvitor.Licensing
{
  public class Key : IDbSerializable
  {
    public string UID { get; private set; }

    public string Value { get; private set; }

    public Key()
    {
    }

    public Key(string uid, string value)
    {
      UID = uid;
      Value = value;
    }

    /// <summary>
    /// Returns a new Key with the same two strings; the Keys copy constructor relies on this so the
    /// copy does not share Key objects.
    /// </summary>
    internal Key Clone()
    {
      return new Key(UID, Value);
    }

    DbSchema IDbSerializable.GetSchema()
    {
      var schema = new DbSchema("licensing", "key");

      schema.AddField("identifier", FieldType.String);
      schema.AddField("value", FieldType.String);

      return schema;
    }

    void IDbSerializable.WriteTo(Record record)
    {
      record["identifier"] = UID;
      record["value"] = Value;
    }

    void IDbSerializable.ReadFrom(Record record)
    {
      UID = record["identifier"].ToString();
      Value = record["value"].ToString();
    }
  }
}
