/*
 * Tests release verification by building a folder of eight files and a JSON manifest of their
 * SHA-256 hashes, signing it with a stored ECDSA key, then calling
 * ReleaseIntegrity.VerifyDirectory. A matching release must pass. Changed content or a foreign
 * signature must raise CryptographicException, while bad or duplicate paths, a dropped entry or a
 * missing signature must raise InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lorvitor.Licensing;

namespace Security.Tests;

public sealed class ReleaseIntegrityTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temporary folder, deleted
    /// recursively by Dispose.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("release").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Writes the release files and a manifest of them signed with the release key kept as test data.</summary>
    private void Release(Action<List<object>>? change = null, ECDsa? signer = null)
    {
        var files = new List<object>();
        foreach (var name in Enumerable.Range(1, 7).Select(i => "REQUIRED_FILE_B" + i).Append("bin/app.dll"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name))!);
            File.WriteAllText(Path.Combine(folder, name), name);
            // Each file's content is its own name, so the listed hash is of the name's UTF-8
            // bytes.
            files.Add(new { path = name, sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name))).ToLowerInvariant() });
        }

        // The change runs before serializing and signing, so the signature still matches and only
        // the listed entries are at fault.
        change?.Invoke(files);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { product = "ALTERNATE_PRODUCT_NAME", edition = "NOXSUITE-100-WS-INTEGRITY", version = "1.0", files });
        File.WriteAllBytes(Path.Combine(folder, "lorvitor-files.json"), manifest);
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "release-private.pem")));
        // The signature uses the fixed-width r||s form rather than DER.
        File.WriteAllBytes(Path.Combine(folder, "lorvitor-files.json.p1363"),
            (signer ?? key).SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    [Fact]
    public void SignedReleaseWithMatchingFilesVerifies()
    {
        Release();
        ReleaseIntegrity.VerifyDirectory(folder);
    }

    [Fact]
    public void ChangedFileOrForeignSignatureIsRejected()
    {
        Release();
        File.WriteAllText(Path.Combine(folder, "bin/app.dll"), "changed");
        Assert.Throws<CryptographicException>(() => ReleaseIntegrity.VerifyDirectory(folder));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Release(signer: other);
        Assert.Throws<CryptographicException>(() => ReleaseIntegrity.VerifyDirectory(folder));
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("required_file_b1")]
    public void UnsafeOrDuplicatePathIsRejected(string path)
    {
        // The second case differs only in letter case from an existing entry, so the test expects
        // it to count as a duplicate.
        Release(files => files.Add(new { path, sha256 = "00" }));
        Assert.Throws<InvalidDataException>(() => ReleaseIntegrity.VerifyDirectory(folder));
    }

    [Fact]
    public void MissingRequiredFileOrSignatureIsRejected()
    {
        // Index 2 drops REQUIRED_FILE_B3 from the manifest while the file stays on disk.
        Release(files => files.RemoveAt(2));
        Assert.Throws<InvalidDataException>(() => ReleaseIntegrity.VerifyDirectory(folder));
        Release();
        File.Delete(Path.Combine(folder, "lorvitor-files.json.p1363"));
        Assert.Throws<InvalidDataException>(() => ReleaseIntegrity.VerifyDirectory(folder));
    }
}
