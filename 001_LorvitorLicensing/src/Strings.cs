namespace Lorvitor.CommonStrings
{
  /// <summary>
  /// Labels and descriptions of the licence features.
  /// </summary>
  public static class Strings
  {
    /// <summary>
    /// Label and description come in pairs per licence option; edit them together so the texts stay
    /// matched.
    /// </summary>
    public const string LicenseOptionEdfFileFormatLicenseLabel = "EDF file format";
    public const string LicenseOptionEdfFileFormatLicenseDescription = "Opens and saves files in the EDF format.";
    public const string LicenseOptionResearchVariant = "Research variant";
    public const string LicenseOptionResearchVariantDescription = "Runs applications on a worker node.";
  }
}
