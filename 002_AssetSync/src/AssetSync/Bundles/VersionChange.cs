/*
 * Immutable record holding a current and a previous archive descriptor, compared by value like any
 * record.
 */
namespace AssetSync.Bundles
{
    internal sealed record VersionChange(
        ArchiveDescriptor Current,
        ArchiveDescriptor Previous);
}
