namespace Lorvitor.ComponentModel
{
  /// <summary>
  /// An object that describes its own record layout and writes itself to, or reads itself from,
  /// a <see cref="Record" />.
  /// </summary>
  public interface IDbSerializable
  {
    DbSchema GetSchema();

    void WriteTo(Record record);

    void ReadFrom(Record record);
  }

  public enum FieldType
  {
    String,
    VariableChar,
    Integer64,
    Boolean
  }
}
