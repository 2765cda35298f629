// Stand-in for the outside BraneRix.Cryptography library, which is not served by any package
// registry. It holds only the members that Lorvitor.Licensing calls: Base16.Trim,
// SimpleAsymmetricKey and SimpleAsymmetric.EncryptDecryptAsPadded (textbook RSA over BigInteger).
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace BraneRix.Cryptography;

public static class Base16
{
    /// <summary>Drops every character that is not a hex digit, such as '-' or ':' separators.</summary>
    public static string Trim(string text) => new(text.Where(Uri.IsHexDigit).ToArray());
}

/// <summary>One half of an RSA key pair: the modulus and either the public or the private exponent.</summary>
public sealed class SimpleAsymmetricKey(byte[] modulus, byte[] exponent)
{
    internal BigInteger Modulus { get; } = new(modulus, isUnsigned: true, isBigEndian: true);
    internal BigInteger Exponent { get; } = new(exponent, isUnsigned: true, isBigEndian: true);
    internal int ModulusHexLength => Modulus.GetByteCount(isUnsigned: true) * 2;
}

public static class SimpleAsymmetric
{
    private const byte Marker = 0x01;

    /// <summary>
    /// Raises the text to the key's exponent modulo its modulus: with the private half it encrypts
    /// plain text into fixed-width upper-case hex, with the public half it decrypts that hex back.
    /// A marker byte ahead of the text keeps its leading zeros.
    /// </summary>
    public static string EncryptDecryptAsPadded(string text, SimpleAsymmetricKey key)
    {
        if (text.Length == key.ModulusHexLength && text.All(Uri.IsHexDigit))
        {
            var decrypted = Transform(BigInteger.Parse("0" + text, NumberStyles.HexNumber), key).ToByteArray(isUnsigned: true, isBigEndian: true);
            if (decrypted.Length < 1 || decrypted[0] != Marker) throw new CryptographicException("The text was not made with the matching key.");
            return Encoding.ASCII.GetString(decrypted, 1, decrypted.Length - 1);
        }

        var message = new BigInteger([Marker, .. Encoding.ASCII.GetBytes(text)], isUnsigned: true, isBigEndian: true);
        if (message >= key.Modulus) throw new CryptographicException("The text is too long for the key.");
        return Transform(message, key).ToString("X").TrimStart('0').PadLeft(key.ModulusHexLength, '0');
    }

    private static BigInteger Transform(BigInteger value, SimpleAsymmetricKey key) => BigInteger.ModPow(value, key.Exponent, key.Modulus);
}
