namespace AssetSync.Bundles;

/// <summary>
/// Where the newest release is published: the repository, and the asset's exact name or a pattern
/// with one '*' (empty for the default Windows zip).
/// </summary>
internal sealed record AssetReference(string Repository, string AssetName);
