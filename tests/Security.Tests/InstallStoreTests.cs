/*
 * Tests for the local install store and the release downloader. Each InstallStoreTests instance
 * gets its own temporary root and a fresh P-256 key, and the store is built with that key's public
 * half. Package builds zip archives signed by any key and optionally altered, so good and tampered
 * packages can both be fed through ImportArchive. ReleaseHost replaces the network for
 * ReleaseDownloader: it answers the latest-release query with a fixed tag and asset list, and
 * answers every other request with the archive bytes. The tests check which version becomes
 * current, what Rollback swaps, which inputs end in InvalidDataException, and that a failed run
 * leaves no folder or temporary file.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AssetSync.Bundles;

namespace Security.Tests;

public sealed class InstallStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own root, and Dispose
    /// deletes it with everything imported under it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("store").FullName;
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Each access builds a new store over the same root, so a later call sees only what earlier
    /// calls left on disk.
    /// </summary>
    private LocalInstallStore Store => new(root, key.ExportSubjectPublicKeyInfoPem());

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(root, true);
    }

    /// <summary>A package as the release pipeline makes it: files, their manifest and its signature.</summary>
    internal static byte[] Package(ECDsa signer, string version, Action<Dictionary<string, string>, List<object>>? change = null)
    {
        // Six files; the launcher's text carries the version so that installed versions can be
        // told apart by reading the executable, and the count of six is the one the progress line
        // reports.
        var files = new Dictionary<string, string>
        {
            ["launcher.exe"] = "exe " + version, ["Doctrine"] = "d", ["CARTOGRAPHY"] = "c", ["AUTHORITY"] = "a", ["INTERNAL STABILITY"] = "i", ["data/readme.txt"] = "r",
        };
        // Hashes are uppercase hex SHA-256 of each file's UTF-8 text. They are taken before the
        // callback runs, so the callback can make files and manifest disagree.
        var listed = files.Select(file => (object)new { path = file.Key, sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.Value))) }).ToList();
        // The callback may edit the files, the manifest list or both, which produces one of the
        // tampered variants.
        change?.Invoke(files, listed);
        // The signature below covers exactly these serialized bytes.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { product = "Lorvitor", edition = "standard", version, files = listed });
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed. Disposing the archive
        // finishes the zip, so ToArray has to run after this block.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] data)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(data);
            }

            Add("manifest.json", manifest);
            // IEEE P1363 gives the fixed 64-byte r-then-s form for P-256 rather than DER.
            Add("manifest.sig", signer.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            // Files are stored under their names exactly as given, including a name that contains
            // "..".
            foreach (var file in files) Add(file.Key, Encoding.UTF8.GetBytes(file.Value));
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Passes no progress callback and "origin" as the archive hash. version and manifestHash are
    /// expected values, and a mismatch is expected to be refused.
    /// </summary>
    private VersionChange Import(byte[] package, string? version = null, string? manifestHash = null) =>
        Store.ImportArchive(new MemoryStream(package), null, "origin", version, manifestHash);

    [Fact]
    public void ImportInstallsASignedPackageAndRollbackSwapsVersions()
    {
        var first = Import(Package(key, "1.0"));
        Assert.Null(first.Previous);
        var progress = new List<string>();
        // The fourth argument becomes the current ArchiveSha256, as the next assertion shows.
        var second = Store.ImportArchive(new MemoryStream(Package(key, "2.0")), progress.Add, "hash", "2.0");
        Assert.Equal(("2.0", "1.0", "hash"), (second.Current.Version, second.Previous.Version, second.Current.ArchiveSha256));
        // The last progress line counts the six package files; the manifest entries are not
        // counted.
        Assert.Equal("Extracting 6 / 6", progress.Last());
        Assert.Equal("exe 2.0", File.ReadAllText(Store.LocateExecutable(Store.LoadState()!.Current)));

        // Rollback swaps current and previous, so a second rollback brings 2.0 back.
        var rolledBack = Store.Rollback();
        Assert.Equal(("1.0", "2.0"), (rolledBack.Current.Version, rolledBack.Previous.Version));
        Assert.Equal("exe 1.0", File.ReadAllText(Store.LocateExecutable(Store.LoadState()!.Current)));
        Assert.Equal("2.0", Store.Rollback().Current.Version);
    }

    [Fact]
    public void RollbackRefusesWithoutAPreviousVersion()
    {
        // With nothing installed, Rollback fails with FileNotFoundException. With one version
        // installed but none before it, it fails with InvalidOperationException.
        Assert.Throws<FileNotFoundException>(() => Store.Rollback());
        Import(Package(key, "1.0"));
        Assert.Throws<InvalidOperationException>(() => Store.Rollback());
    }

    [Fact]
    public void ImportRejectsTamperedPackagesAndLeavesNoFolderBehind()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A lowercase hex SHA-256 that cannot equal this package's manifest hash.
        var manifestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("other"))).ToLowerInvariant();
        // Each entry breaks one check: a signature by another key, content that differs from its
        // listed hash, a file the manifest omits, a listed path that climbs out of the install
        // folder, and a required file missing from both files and manifest.
        var bad = new Dictionary<string, byte[]>
        {
            ["signature"] = Package(other, "1.0"),
            ["changed file"] = Package(key, "1.0", (files, _) => files["Doctrine"] = "changed"),
            ["unlisted file"] = Package(key, "1.0", (files, _) => files["extra.dll"] = "x"),
            ["path leaving the folder"] = Package(key, "1.0", (files, listed) =>
            {
                files["../escape.txt"] = "e";
                listed.Add(new { path = "../escape.txt", sha256 = Convert.ToHexString(SHA256.HashData("e"u8.ToArray())) });
            }),
            ["missing required file"] = Package(key, "1.0", (files, listed) =>
            {
                files.Remove("AUTHORITY");
                // Removes the fourth manifest entry together with the file; the test relies on
                // that entry being AUTHORITY's.
                listed.RemoveAt(3);
            }),
        };
        // Record.Exception returns null when nothing is thrown, so the check fails both on success
        // and on another exception type; the reason names the failing case.
        foreach (var (reason, package) in bad)
            Assert.True(Record.Exception(() => Import(package)) is InvalidDataException, reason);
        // A correctly signed package is still refused when the caller's expected version or
        // manifest hash differs.
        Assert.Throws<InvalidDataException>(() => Import(Package(key, "1.0"), version: "2.0"));
        Assert.Throws<InvalidDataException>(() => Import(Package(key, "1.0"), manifestHash: manifestHash));
        // After every refusal there is no saved state and no version folder, and the escaping file
        // was never written next to the root.
        Assert.Null(Store.LoadState());
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "versions")));
        Assert.False(File.Exists(Path.Combine(root, "escape.txt")));
    }

    [Fact]
    public void ImportWithoutATestKeyUsesTheEmbeddedUpdaterKey()
    {
        // Built without a public key, the store does not accept a package signed by the test key.
        var store = new LocalInstallStore(root);
        Assert.Throws<InvalidDataException>(() => store.ImportArchive(new MemoryStream(Package(key, "1.0"))));
    }
}

/// <summary>Answers the release lookup and the asset download as the release host would.</summary>
internal sealed class ReleaseHost(string assets, byte[] archive, bool sendLength = true) : HttpMessageHandler
{
    /// <summary>
    /// Every requested URI in order, so a test can check which endpoint was asked first.
    /// </summary>
    public readonly List<Uri> Requests = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request.RequestUri!);
        // Paths ending in /releases/latest get the release JSON with tag v2.0; every other request
        // gets the archive, as ByteArrayContent or as StreamContent depending on sendLength.
        HttpContent content = request.RequestUri!.AbsolutePath.EndsWith("/releases/latest")
            ? new StringContent("{\"tag_name\":\"v2.0\",\"assets\":" + assets + "}")
            : sendLength ? new ByteArrayContent(archive) : new StreamContent(new MemoryStream(archive));
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
    }
}

public class ReleaseDownloaderTests
{
    private static string Assets(params string[] names) =>
        JsonSerializer.Serialize(names.Select(name => new { name, browser_download_url = "https://downloads.example/" + name }));

    /// <summary>
    /// Counts update archives left in the system temporary folder.
    /// </summary>
    private static int TempFiles() => Directory.GetFiles(Path.GetTempPath(), "LORVITOR-update-*.zip").Length;

    [Fact]
    public async Task InstallLatestDownloadsTheNewestReleaseAndImportsIt()
    {
        var root = Directory.CreateTempSubdirectory("latest").FullName;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var package = InstallStoreTests.Package(key, "2.0");
        var host = new ReleaseHost(Assets("Lorvitor-2.0-win64.zip"), package);
        var state = await new LocalInstallStore(root, key.ExportSubjectPublicKeyInfoPem())
            .InstallLatestAsync(new AssetReference("lorvitor/lorvitor", "Lorvitor-*-win64.zip"), host);
        Assert.Equal("2.0", state.Current.Version);
        // ArchiveSha256 is expected to be the lowercase hex SHA-256 of the downloaded bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), state.Current.ArchiveSha256);
        // The owner/repository string is placed into the latest-release API path.
        Assert.Equal("https://api.github.com/repos/lorvitor/lorvitor/releases/latest", host.Requests[0].AbsoluteUri);
        Directory.Delete(root, true);
    }

    [Theory]
    [InlineData("Lorvitor-2.0-win64.zip", "Lorvitor-2.0-win64.zip")]
    [InlineData("Lorvitor-*-win64.zip", "Lorvitor-2.0-win64.zip")]
    [InlineData("", "APP_ASSET_PREFIX-2.0-win64.zip")]
    public async Task PicksTheAssetByNamePatternOrFallback(string pattern, string expected)
    {
        // The asset list mixes a .tar, an unversioned zip and two versioned zips. The exact name
        // and the wildcard both pick the Lorvitor zip, while an empty pattern picks the other
        // versioned zip. The body is not a zip, which shows the downloader only saves it.
        var host = new ReleaseHost(Assets("Lorvitor-2.0-win64.tar", "APP_ASSET_PREFIX-update-win64.zip", "Lorvitor-2.0-win64.zip", "APP_ASSET_PREFIX-2.0-win64.zip"), [1, 2, 3]);
        using var downloader = new ReleaseDownloader(host);
        using var download = await downloader.DownloadAsync(new AssetReference("o/r", pattern));
        Assert.Equal((expected, "v2.0"), (download.AssetName, download.Version));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(download.FilePath));
    }

    [Fact]
    public async Task RefusesUnmatchedOrPlainHttpAssetsAndOversizedBodiesLeavingNoFile()
    {
        var before = TempFiles();
        // The cases are a pattern with two wildcards, a plain http download URL, an 11-byte body
        // over the 10-byte limit, and a 200000-byte body sent as StreamContent.
        var cases = new (ReleaseHost Host, string Pattern)[]
        {
            (new ReleaseHost(Assets("a-b-c.zip"), [1]), "a-*-*.zip"),
            (new ReleaseHost("[{\"name\":\"a.zip\",\"browser_download_url\":\"http://downloads.example/a.zip\"}]", [1]), "a.zip"),
            (new ReleaseHost(Assets("a.zip"), new byte[11]), "a.zip"),
            (new ReleaseHost(Assets("a.zip"), new byte[200_000], sendLength: false), "a.zip"),
        };
        foreach (var (host, pattern) in cases)
        {
            using var downloader = new ReleaseDownloader(host, maximumArchiveBytes: 10);
            await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(new AssetReference("o/r", pattern)));
        }

        // None of the refused downloads may leave a temporary file behind.
        Assert.Equal(before, TempFiles());
    }
}
