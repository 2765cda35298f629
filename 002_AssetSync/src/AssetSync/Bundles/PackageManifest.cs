/*
 * Positional records describing a package's product, edition and version, plus each file's path
 * and Sha256 string.
 */
namespace AssetSync.Bundles;

internal sealed record PackageManifest(string Product, string Edition, string Version, FileEntry[] Files);
internal sealed record FileEntry(string Path, string Sha256);
