using BraneRix.Cryptography;

namespace Lorvitor.Cryptography
{
  /// <summary>
  /// The public halves of the keys the licences and upgrade keys are signed with. The private
  /// halves are kept by the issuer, never in this code.
  /// </summary>
  public static class PublicKeys
  {
    /// <summary>
    /// ECDSA P-256 key that licence signatures are verified with.
    /// </summary>
    public const string License = @"-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBEGsvGB0mhky3i1j7p0rcZZw3IAD
2A57OfoOodfj0GDcP9Nhl7QdCRa474wns+bjO1WmJPudYCZmloEvTCpVyg==
-----END PUBLIC KEY-----";

    public static class LicenseUpgrade
    {
      /// <summary>
      /// RSA key that upgrade keys are decrypted with.
      /// </summary>
      public static readonly SimpleAsymmetricKey V2 = new SimpleAsymmetricKey(
        System.Convert.FromBase64String(
          "tzoaVv4zCYNWzAYQjl6sz4/iv6OBP3XkM1ZqdmDaWUvFygTkR+ZlSa7NrB7NAMkhq04u1xMA7XpSMtKfNn3YuldGMD+iYeywxsjQYpBGdb4cmi0KjqbqQZb/IU4tpi7E5pSzYf9wSBNbhv141riYDRHayt0N7J4eCqFRZeUlTEM="),
        new byte[] { 0x01, 0x00, 0x01 });
    }
  }
}
