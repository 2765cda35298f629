/*
 * Immutable record pairing a directory with a version and an optional archive hash string that
 * defaults to null.
 */
namespace AssetSync.Bundles
{
    internal sealed record ArchiveDescriptor(
        string Directory,
        string Version,
        string? ArchiveSha256 = null);
}
