using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Lorvitor.Cryptography;

namespace Lorvitor.Licensing
{
  /// <summary>
  /// Reads the licence file beside Lorvitor.Licensing and accepts it only when its signature
  /// verifies against <see cref="PublicKeys.License" />.
  /// </summary>
  public static class LicenseReader
  {
    /// <summary>
    /// The licence file, in the folder of this module.
    /// </summary>
    public static string WritableLicenseFile =>
      Path.Combine(Path.GetDirectoryName(typeof(LicenseReader).Assembly.Location) ?? AppContext.BaseDirectory, "license.xml");

    /// <summary>
    /// The licence, or null when there is no file or its signature does not verify.
    /// </summary>
    internal static LicenseData Load()
    {
      if (!File.Exists(WritableLicenseFile))
      {
        return null;
      }

      var document = new XmlDocument { PreserveWhitespace = true };
      document.Load(WritableLicenseFile);
      var data = LicenseData.Empty;
      data.Load(document);
      var content = document.DocumentElement.SelectSingleNode("content");
      using (var key = ECDsa.Create())
      {
        key.ImportFromPem(PublicKeys.License);
        return !data.Signature.IsEmpty && key.VerifyData(Encoding.UTF8.GetBytes(content.OuterXml), data.Signature.Content,
          HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
          ? data
          : null;
      }
    }

    /// <summary>
    /// Throws a <see cref="LicenseException" /> when there is no verified licence; otherwise tells
    /// whether the licence validates the type.
    /// </summary>
    public static bool Validates(Type type)
    {
      return (Load() ?? throw new LicenseException(type)).Validates(type);
    }
  }
}
