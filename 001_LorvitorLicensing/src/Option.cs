using System;
using System.Globalization;
using System.Xml;
using Lorvitor.ComponentModel;

namespace Lorvitor.Licensing
{
  /// <summary>
  /// An option a licence offers: the plugins and keys it grants once activated, and when it
  /// expires. Activation is set at run time by <see cref="LicenseData.ApplyOption" /> and is not
  /// stored.
  /// </summary>
  public class Option : IDbSerializable, IComparable<Option>
  {
    /// <summary>
    /// Id 0 and an empty name until ReadFrom or a caller sets real values.
    /// </summary>
    public Option() : this(0, string.Empty)
    {
    }

    public Option(int id, string name)
    {
      Id = id;
      Name = name;
      Plugins = new AllowedPlugins();
      Keys = new Keys();
    }

    public int Id { get; private set; }

    public string Name { get; private set; }

    public bool Activated { get; set; }

    public DateTime? Expires { get; set; }

    public AllowedPlugins Plugins { get; private set; }

    public Keys Keys { get; private set; }

    internal void ExportTo(XmlDocument document, XmlElement parent)
    {
      var node = document.CreateElement(Schema.Xml.Option);
      parent.AppendChild(node);
      // Invariant culture so the invariant int.Parse in LoadFrom reads the same text back.
      node.SetAttribute(Schema.Xml.ID, Id.ToString(CultureInfo.InvariantCulture));
      node.SetAttribute(Schema.Xml.Name, Name);
      if (Expires.HasValue)
      {
        var expiration = document.CreateElement(Schema.Xml.Expiration);
        // Only the date is exported, in the exact form LoadFrom parses; the time of day is lost.
        expiration.SetAttribute(Schema.Xml.Date, Expires.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        node.AppendChild(expiration);
      }

      Plugins.ExportTo(document, node);
      Keys.ExportTo(document, node);
    }

    internal static Option LoadFrom(XmlNode node)
    {
      // A missing ID or Name attribute throws NullReferenceException; a non-numeric id throws
      // FormatException.
      var option = new Option(int.Parse(node.Attributes[Schema.Xml.ID].Value, CultureInfo.InvariantCulture),
        node.Attributes[Schema.Xml.Name].Value);
      // The expiry element is optional; without it the option has no expiry.
      var date = node.SelectSingleNode($"{Schema.Xml.Expiration}/@{Schema.Xml.Date}");
      if (date != null)
      {
        option.Expires = DateTime.ParseExact(date.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
      }

      option.Plugins.LoadFrom(node);
      option.Keys.LoadFrom(node);
      return option;
    }

    public DbSchema GetSchema()
    {
      var schema = new DbSchema(Schema.LicensingGroup, Schema.Xml.Option);
      schema.AddField(Schema.Db.Identifier, FieldType.Integer64, true);
      schema.AddField(Schema.Db.Name, FieldType.VariableChar);
      // ReadFrom reads empty text in this field as no expiry.
      schema.AddField(Schema.Db.ExpirationDate, FieldType.VariableChar);
      schema.AddField(Schema.Db.AllowAll, FieldType.Boolean);
      schema.HasMany<AllowedPlugin>();
      schema.HasMany<Key>();
      return schema;
    }

    public void WriteTo(Record record)
    {
      record[Schema.Db.Identifier] = (long) Id;
      record[Schema.Db.Name] = Name;
      if (Expires.HasValue)
      {
        // ToBinary keeps full ticks and Kind, unlike the XML form; nothing is written when there
        // is no expiry.
        record[Schema.Db.ExpirationDate] = Expires.Value.ToBinary().ToString(CultureInfo.InvariantCulture);
      }

      // With allow-all set, ReadFrom builds an allow-all set and ignores the plugin child records.
      record[Schema.Db.AllowAll] = Plugins.AllAllowed;
      record.WriteMany(Plugins);
      record.WriteMany(Keys);
    }

    public void ReadFrom(Record record)
    {
      // Stored as a 64-bit integer but read into int; values beyond int range throw
      // OverflowException.
      Id = Convert.ToInt32(record[Schema.Db.Identifier], CultureInfo.InvariantCulture);
      Name = record[Schema.Db.Name].ToString();
      var expires = record[Schema.Db.ExpirationDate].ToString();
      Expires = expires == string.Empty ? null : DateTime.FromBinary(Convert.ToInt64(expires, CultureInfo.InvariantCulture));
      Plugins = record.Boolean(Schema.Db.AllowAll)
        ? new AllowedPlugins(true)
        : new AllowedPlugins(record.ChildRecordsAsObjects<AllowedPlugin>());
      Keys = new Keys(record.ChildRecordsAsObjects<Key>());
    }

    /// <summary>
    /// Orders by id, then name, expiry, plugins and keys.
    /// </summary>
    public int CompareTo(Option other)
    {
      // other must not be null; a null argument throws here.
      var result = Id.CompareTo(other.Id);
      if (result == 0)
      {
        result = string.CompareOrdinal(Name, other.Name);
      }

      if (result == 0)
      {
        // Dates only, so expiries on the same day at different times compare equal; no expiry
        // sorts before any date.
        result = Nullable.Compare(Expires?.Date, other.Expires?.Date);
      }

      if (result == 0)
      {
        result = Plugins.CompareTo(other.Plugins);
      }

      return result != 0 ? result : Keys.CompareTo(other.Keys);
    }
  }
}
