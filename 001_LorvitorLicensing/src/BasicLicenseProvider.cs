using System;
using System.ComponentModel;
using System.Linq;

namespace Lorvitor.Licensing
{
  /// <summary>
  /// Grants a <see cref="BasicLicense" /> to a type that the verified licence file validates.
  /// </summary>
  public class BasicLicenseProvider : LicenseProvider
  {
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
    {
      var data = LicenseReader.Load();
      if (data != null && data.Validates(type))
      {
        return new BasicLicense((ownerId, propertyName) => data.Plugins.FirstOrDefault(plugin => plugin.ID == ownerId)?
          .Properties.FirstOrDefault(property => property.Name == propertyName));
      }

      if (allowExceptions)
      {
        throw new LicenseException(type, instance);
      }

      return null;
    }
  }
}
