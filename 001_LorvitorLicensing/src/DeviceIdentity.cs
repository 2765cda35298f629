using System.Security.Cryptography;

namespace Lorvitor.Licensing;

/// <summary>
/// This device's ECDSA P-256 key, kept in a journal file and made there on first use. The device
/// id is the hash of its public key.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    private readonly ECDsa key;

    public string Id { get; }

    /// <summary>Base64 of the SubjectPublicKeyInfo.</summary>
    public string PublicKey { get; }

    private DeviceIdentity(ECDsa key)
    {
        this.key = key;
        byte[] info = key.ExportSubjectPublicKeyInfo();
        PublicKey = Convert.ToBase64String(info);
        Id = Wire.Hash(info);
    }

    public static DeviceIdentity OpenWindows(string journal)
    {
        ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            if (File.Exists(journal))
            {
                key.ImportFromPem(File.ReadAllText(journal));
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(journal))!);
                using StreamWriter writer = new(new FileStream(journal, FileMode.CreateNew, FileAccess.Write, FileShare.None));
                writer.Write(key.ExportPkcs8PrivateKeyPem());
            }
            return new DeviceIdentity(key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    public SignedMessage Sign<T>(T value) => Wire.Sign(value, key);

    public void Dispose() => key.Dispose();
}
