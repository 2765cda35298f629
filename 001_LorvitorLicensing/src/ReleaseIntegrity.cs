/*
 * Checks a release directory against a signed file list. The list's ECDSA signature is verified
 * with a public key embedded in the assembly. The list is then parsed, and every listed path is
 * confined to the directory and hashed with SHA-256. Finally, a fixed set of required names must
 * appear. Any failure throws, so a normal return means every step passed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorvitor.Licensing;

public static class ReleaseIntegrity
{
    private sealed record FileRecord(string Path, string Sha256);
    private sealed record FileManifest(string Product, string Edition, string Version, FileRecord[] Files);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void VerifyDirectory(string directory) {
        // Ending the root with exactly one separator makes the prefix test below reject sibling
        // folders: root "/app/rel/" does not prefix "/app/release2/x".
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var manifest = new FileInfo(Path.Combine(root, "lorvitor-files.json"));
        var signature = new FileInfo(Path.Combine(root, "lorvitor-files.json.p1363"));
        // A P1363 signature for a 256-bit curve is exactly 64 bytes, and the 1 MiB cap bounds the
        // read below.
        if (!manifest.Exists || !signature.Exists || manifest.Length > 1_048_576 || signature.Length != 64) throw new InvalidDataException("Release integrity files are missing or malformed.");
        // The same bytes are both verified and parsed, so the parsed content is exactly what was
        // signed.
        var manifestBytes = File.ReadAllBytes(manifest.FullName);
        using var key = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Assets/licensing/release-public.pem") ?? throw new InvalidDataException("NØX release verification key not found in assembly resources.");
        using var reader = new StreamReader(key);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(reader.ReadToEnd());
        if (!ecdsa.VerifyData(manifestBytes, File.ReadAllBytes(signature.FullName), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new CryptographicException("NØX release manifest signature is invalid.");
        var parsed = JsonSerializer.Deserialize<FileManifest>(manifestBytes, Wire.Json) ?? throw new InvalidDataException("NØX release manifest is empty.");
        if ((parsed.Product != "NØX" && parsed.Product != "ALTERNATE_PRODUCT_NAME") || parsed.Edition != "NOXSUITE-" + "1" + "00-" + "W" + "S-INTEGRITY" || parsed.Files is null || parsed.Files.Length > 10_000) throw new InvalidDataException("NØX release manifest is malformed.");
        // The comparison ignores case, so "A.dll" and "a.dll" count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in parsed.Files) {
            // Only relative paths that use forward slashes and have no empty, "." or ".." segments
            // get past this check.
            if (Path.IsPathRooted(record.Path) || record.Path.Contains('\\') || record.Path.Split('/', '\\').Any(part => part is "" or "." or ".."))
                throw new InvalidDataException("NØX release manifest contains an unsafe path.");
            var fullPath = Path.GetFullPath(Path.Combine(root, record.Path));
            // Confinement is checked again after full resolution.
            if (!fullPath.StartsWith(root, StringComparison.Ordinal) || !seen.Add(record.Path))
                throw new InvalidDataException("NØX release manifest contains an unsafe or duplicate path.");
            // If a listed file is absent, OpenRead throws, so that also fails the check.
            using var file = File.OpenRead(fullPath);
            // ToHexString gives uppercase hex, hence the case-insensitive comparison.
            var digest = Convert.ToHexString(SHA256.HashData(file));
            if (!string.Equals(digest, record.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("NØX release file hash mismatch: " + record.Path);
        }
        // Which required set applies depends on whether the list names its own file.
        var required = seen.Contains("lorvitor-files.json")
            ? new[] { "REQUIRED_FILE_A1", "REQUIRED_FILE_A2", "REQUIRED_FILE_A3", "REQUIRED_FILE_A4", "REQUIRED_FILE_A5", "REQUIRED_FILE_A6", "REQUIRED_FILE_A7" }
            : new[] { "REQUIRED_FILE_B1", "REQUIRED_FILE_B2", "REQUIRED_FILE_B3", "REQUIRED_FILE_B4", "REQUIRED_FILE_B5", "REQUIRED_FILE_B6", "REQUIRED_FILE_B7" };
        foreach (var name in required) {
            if (!seen.Contains(name))
                throw new InvalidDataException("NØX release manifest is missing a required file: " + name);
        }
    }
}
