using System;
using System.IO;

namespace AssetSync.Bundles;

/// <summary>
/// A downloaded update staged on disk, awaiting the apply step.
/// </summary>
internal sealed class TempDownload : IDisposable
{
    private readonly string _filePath;
    private readonly string _version;
    private readonly string _assetName;

    /// <summary>
    /// No argument is checked, so null or empty values are stored as given.
    /// </summary>
    public TempDownload(string filePath, string version, string assetName)
    {
        _filePath = filePath;
        _version = version;
        _assetName = assetName;
    }

    public string FilePath => _filePath;
    public string Version => _version;
    public string AssetName => _assetName;

    /// <summary>
    /// Deletes the staged file; any failure is swallowed, so disposal never throws and the file may
    /// remain on disk afterwards.
    /// </summary>
    public void Dispose()
    {
        try { File.Delete(FilePath); } catch { /* best-effort cleanup */ }
    }
}
