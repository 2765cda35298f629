using System;
using System.Globalization;
using System.Linq;
using BraneRix.Cryptography;

namespace Lorvitor.Licensing
{
    /// <summary>
    ///     Represents information about license upgrade.
    /// </summary>
    public class UpgradeInfo
    {
        /// <summary>
        /// Describes what the selected option is about
        /// </summary>
        [Flags]
        private enum UpgradeType
        {
            Standard = 0,
            WithExpirationDate = 1
        }

        /// <summary>
        /// Gets the amount of chars an expiration date hex string is made of
        /// </summary>
        public const int DateAsHexStringLength = 5;

        /// <summary>
        ///  Gets the size of characters an option id is made from
        /// </summary>
        public const int OptionAsHexStringLength = 4;

        /// <summary>
        ///     Gets/Sets the hardware (mac address) associated with upgrade
        /// </summary>
        public string Hardware { get; private set; }

        /// <summary>
        ///     Gets/Sets the option that represents specified upgrade
        /// </summary>
        public int OptionId { get; private set; }

        /// <summary>
        /// Gets an optional expiration date of the option, i.e. mostly for trial purposes
        /// </summary>
        public DateTime? ExpirationDate { get; private set; }

        /// <summary>
        /// Constructs the class directly from its members
        /// </summary>
        /// <param name="hardware">The hardware the option applies to</param>
        /// <param name="optionId">The id of the option</param>
        /// <param name="expirationDate">The expiration date of the upgrade</param>
        public UpgradeInfo(string hardware, int optionId, DateTime? expirationDate = null)
        {
            Hardware = hardware;
            OptionId = optionId;
            ExpirationDate = expirationDate;
        }

        /// <summary>
        /// Converts <paramref name="encrypted"/> string to an <see cref="UpgradeInfo"/> using a given <paramref name="publicKey"/>
        /// </summary>
        /// <param name="encrypted">The encrypted string consisting of hardware mac address and options as hex value</param>
        /// <param name="publicKey">The public key to decrypt <paramref name="encrypted"/> with</param>
        /// <returns>Returns an <see cref="UpgradeInfo"/> if successful, otherwise null</returns>
        public static UpgradeInfo FromEncrypted(string encrypted, SimpleAsymmetricKey publicKey)
        {
            try
            {
                var split = encrypted.Split('-');
                // A "-1" suffix marks a trailing date. Other suffixes parse without a date, and
                // unknown names throw and give null.
                var hasExpires = split.Length == 2 && (UpgradeType) Enum.Parse(typeof(UpgradeType), split[1]) == UpgradeType.WithExpirationDate;

                var decrypted = SimpleAsymmetric.EncryptDecryptAsPadded(split[0], publicKey);

                DateTime? expires = null;
                if (hasExpires)
                {
                    // The last 5 hex characters are the date; after removing them, the last 4 are
                    // the option id and the rest is the hardware.
                    expires = HexStringToDate(decrypted.Substring(decrypted.Length - DateAsHexStringLength));
                    decrypted = decrypted.Substring(0, decrypted.Length - DateAsHexStringLength);
                }

                // Any malformed input, including a too-short string, throws and yields null
                // instead of an exception.
                var hardware = decrypted.Substring(0, decrypted.Length - OptionAsHexStringLength);
                var optionId = int.Parse(decrypted.Substring(decrypted.Length - OptionAsHexStringLength),
                    NumberStyles.HexNumber);

                return new UpgradeInfo(hardware, optionId, expires);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets an encrypted string from this class using a given <paramref name="privateKey"/>
        /// </summary>
        /// <returns>Returns an encrypted string that contains hardware mac address and requested option id</returns>
        public string ToEncrypted(SimpleAsymmetricKey privateKey)
        {
            //  returns a 4 character repesentation of this.OptionId, filing with zeros.
            var hexIdString = OptionId.ToString("X").PadLeft(4, '0');
            var toEncrypt = $"{Hardware}{hexIdString}";

            UpgradeType upgradeType = UpgradeType.Standard;

            if (ExpirationDate.HasValue)
            {
                upgradeType |= UpgradeType.WithExpirationDate;
                toEncrypt = $"{toEncrypt}{DateToHexString(ExpirationDate.Value)}";
            }

            var encrypted = SimpleAsymmetric.EncryptDecryptAsPadded(toEncrypt, privateKey);

            if (upgradeType != UpgradeType.Standard)
            {
                // The type is added in clear after the cipher so the reader knows the length of
                // the suffix before decrypting.
                encrypted = $"{encrypted}-{(int) upgradeType}";
            }

            return encrypted;
        }

        /// <summary>
        /// Converts a given <paramref name="date"/> to a hexadecimal string
        /// </summary>
        /// <param name="date">The date to convert</param>
        /// <returns>Returns a <see cref="DateAsHexStringLength"/> long hex string</returns>
        private string DateToHexString(DateTime date)
        {
            // The date is packed as decimal yyMMdd past 2000, e.g. 2025-03-07 gives 250307 =
            // 0x3D1C3; years after 2104 produce 6 hex digits, which HexStringToDate rejects.
            var dayMinutes = ((date.Year - 2000) * 10000) + (date.Month * 100) + date.Day;

            return dayMinutes.ToString("X");
        }

        /// <summary>
        /// Converts a given <paramref name="hexString"/> to a DateTime struct
        /// </summary>
        /// <param name="hexString">The hexadecimal string to convert</param>
        /// <returns>Returns a <see cref="DateTime"/></returns>
        private static DateTime HexStringToDate(string hexString)
        {
            // Dates before about 2007 yield fewer than 5 hex digits and are rejected.
            if (hexString.Length != DateAsHexStringLength)
            {
                throw new ArgumentException("Invalid date/time hex string");
            }

            var days = Convert.ToInt32(hexString, 16);
            var year = days / 10000;
            var remaining = days - (year * 10000);
            year = year + 2000;
            var month = remaining / 100;
            var day = remaining - (month * 100);
            return new DateTime(year, month, day);
        }

        /// <summary>
        ///     Gets a value whether this <see cref="UpgradeInfo" instance is valid or not/>
        /// </summary>
        /// <returns>Returns true if the MAC address is correct and this upgrade instance has not expired</returns>
        public bool IsValid
        {
            get 
            {
                try
                {
                    if (!ThisPC.HasMACAddress(Hardware))
                    {
                        return false;
                    }
                    // An upgrade without a date never expires; one with a date must be for a later
                    // point in time.
                    return !ExpirationDate.HasValue || (ExpirationDate.Value > DateTime.Now);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
