/*
 * Extracts the option ID from an encrypted upgrade key code. It returns -1 for a null or empty
 * code, or for one that does not yield a valid UpgradeInfo.
 */
using Lorvitor.Cryptography;

namespace Lorvitor.Licensing
{
  public static class LicenseUtilities
  {
    public static int ExtractOption(string keyCode)
    {
      if (string.IsNullOrEmpty(keyCode))
      {
        return -1;
      }

      var upgradeInfo = UpgradeInfo.FromEncrypted(keyCode, PublicKeys.LicenseUpgrade.V2);

      if (upgradeInfo == null || !upgradeInfo.IsValid)
      {
        return -1;
      }

      return upgradeInfo.OptionId;
    }
  }
}
