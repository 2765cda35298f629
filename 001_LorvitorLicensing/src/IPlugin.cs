namespace Lorvitor.Licensing
{
  /// <summary>
  /// Marks a plugin that a host hands to <see cref="LicenseData" /> for validation.
  /// </summary>
  public interface IPlugin
  {
  }
}
