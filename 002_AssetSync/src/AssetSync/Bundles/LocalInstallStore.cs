/*
 * Installs signed zip packages into per-version folders under a root directory and records the
 * current and previous versions in state.json. ImportArchive holds an exclusive lock file while it
 * checks size limits, the manifest hash and signature, and the product fields. It then extracts
 * each entry into a fresh folder, checks each file's SHA-256, and commits by replacing the state
 * file through Save, deleting the folder if anything fails first. InstallLatestAsync downloads and
 * hashes an archive before importing it, and Rollback swaps the two recorded versions under the
 * same lock. ResolveInside checks every path built from package or state data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace AssetSync.Bundles;

internal sealed class LocalInstallStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// The primary list applies when the manifest lists launcher.exe and the fallback otherwise;
    /// lookups go through a case-insensitive dictionary.
    /// </summary>
    private static readonly string[] RequiredFilesPrimary = ["Doctrine","CARTOGRAPHY","AUTHORITY","INTERNAL STABILITY"];
    private static readonly string[] RequiredFilesFallback = ["DOCTRINE","CARTOGRAPHY","AUTHORITY","INTERNAL STABILITY"];
    private readonly string root; private string? trustedPublicKey;
    /// <summary>
    /// The root is made absolute once, so every path derived from Root and every ResolveInside
    /// prefix check starts from the same full path.
    /// </summary>
    public LocalInstallStore(string root,string? trustedPublicKey=null){this.trustedPublicKey=trustedPublicKey; this.root=Path.GetFullPath(root);}
    public string Root=>root; private string StatePath=>Path.Combine(Root,"state.json");
    /// <summary>
    /// Returns null when no state file exists, but throws if the file exists and deserializes to
    /// null, for example when it contains the JSON literal null.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public VersionChange? LoadState(){ if(!File.Exists(StatePath)) return null; return JsonSerializer.Deserialize<VersionChange>(File.ReadAllText(StatePath),JsonOptions) ?? throw new InvalidDataException("The install state file is invalid."); }
    /// <summary>
    /// The stored directory name passes through ResolveInside, so a state file cannot point outside
    /// versions; launcher.exe is preferred and launcher.dll is tried second.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public string LocateExecutable(ArchiveDescriptor descriptor){ string directory=ResolveInside(Path.Combine(Root,"versions"),descriptor.Directory), path=Path.Combine(directory,"launcher.exe"); if(!File.Exists(path)) path=Path.Combine(directory,"launcher.dll"); if(!File.Exists(path)) throw new FileNotFoundException("The installed version is incomplete."); return path; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public VersionChange ImportArchive(Stream archive,Action<string>? progress=null,string? origin=null,string? expectedVersion=null,string? expectedManifestHash=null,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested(); Directory.CreateDirectory(Root); string lockPath=Path.Combine(Root,".lock");
        // FileMode.Create leaves a .lock file behind, which Rollback later needs. FileShare.None
        // makes a concurrent import or rollback fail to open it instead of waiting.
        using(new FileStream(lockPath,FileMode.Create,FileAccess.Write,FileShare.None)){
        // Limits are at most 8192 entries and 2 GiB of declared uncompressed size in total. The
        // zip is opened with leaveOpen true, so the caller still owns the stream.
        VersionChange? previous=LoadState();using var zip=new ZipArchive(archive,ZipArchiveMode.Read,true); if(zip.Entries.Count>8192||zip.Entries.Sum(entry=>entry.Length)>2L*1024*1024*1024) throw new InvalidDataException("The package is too large.");
        // The manifest is capped at 1 MiB before it is buffered in memory.
        ZipArchiveEntry? manifestEntry=zip.GetEntry("manifest.json"); if(manifestEntry==null)throw new InvalidDataException("The package has no manifest."); if(manifestEntry.Length>1024*1024) throw new InvalidDataException("The package manifest is too large.");
        using Stream manifestStream=manifestEntry.Open();using MemoryStream buffer=new();manifestStream.CopyTo(buffer);byte[] manifestBytes=buffer.ToArray();if(expectedManifestHash!=null&&Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant()!=expectedManifestHash)throw new InvalidDataException("The package manifest hash does not match.");
        // The optional expected hash is compared with lowercase hex, so callers must pass
        // lowercase. The signature is checked over the same bytes that are then parsed, using the
        // configured key or the embedded text.
        PackageVerifier.VerifyEntrySignature(zip,manifestBytes,trustedPublicKey??PackageVerifier.ReadEmbeddedText());var manifest=JsonSerializer.Deserialize<PackageManifest>(manifestBytes,JsonOptions)??throw new InvalidDataException("The package manifest is invalid.");
        // The product must be one of the two accepted names, the edition must be standard, the
        // version must not be blank, and Files must not be null.
        string product=manifest.Product;bool knownProduct=product=="Lorvitor"||product=="SELNOVEX";if(!(knownProduct&&manifest.Edition=="standard"&&!string.IsNullOrWhiteSpace(manifest.Version)&&manifest.Files!=null))throw new InvalidDataException("The package is not meant for this product.");if(expectedVersion!=null&&manifest.Version!=expectedVersion)throw new InvalidDataException("The package version does not match.");var expected=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Each listed file needs a path and a 64-character hash. Backslashes become slashes, and a
        // path repeated in any casing makes TryAdd fail and throws.
        foreach(var file in manifest.Files){if(file!=null&&!string.IsNullOrEmpty(file.Path)&&file.Sha256?.Length==64){if(expected.TryAdd(file.Path.Replace('\\','/'),file.Sha256))continue;}throw new InvalidDataException("The package manifest lists an invalid file.");}
        // A random 32-hex-character folder name means an import never writes into an existing
        // version. The committed flag decides whether the finally block deletes the folder.
        if((expected.ContainsKey("launcher.exe")?RequiredFilesPrimary:RequiredFilesFallback).Any(name=>!expected.ContainsKey(name)))throw new InvalidDataException("The package lacks required files.");string versionsDirectory=Path.Combine(Root,"versions");Directory.CreateDirectory(versionsDirectory);string directoryName=Guid.NewGuid().ToString("N"),target=ResolveInside(versionsDirectory,directoryName);Directory.CreateDirectory(target);bool committed=false;try{
        HashSet<string>extracted=new(StringComparer.OrdinalIgnoreCase);
        // In the upper 16 bits of the external attributes, a Unix file type of 0xA000 marks a
        // symbolic link. Names ending in a slash are directories. The manifest files are skipped
        // here and written afterwards. Progress counts extracted listed files, as in "Extracting 3
        // / 10". CreateNew refuses to overwrite, and the hash is taken from the written file
        // rather than the stream.
        foreach(ZipArchiveEntry entry in zip.Entries){cancellationToken.ThrowIfCancellationRequested();string name=entry.FullName.Replace('\\','/'),destination=ResolveInside(target,name);if(((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("The package contains a link.");if(name.EndsWith('/')){Directory.CreateDirectory(destination);continue;}if(!extracted.Add(name))throw new InvalidDataException("The package contains a duplicate entry.");if(name=="manifest.json"||name=="manifest.sig")continue;if(!expected.TryGetValue(name,out string? hash))throw new InvalidDataException("The package contains an unlisted file: "+name);if(progress!=null)progress("Extracting "+extracted.Count(expected.ContainsKey)+" / "+expected.Count);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);using(Stream source=entry.Open())using(FileStream output=new(destination,FileMode.CreateNew,FileAccess.Write))source.CopyTo(output);using var written=File.OpenRead(destination);if(!Convert.ToHexString(SHA256.HashData(written)).Equals(hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The file hash does not match: "+name);}if(expected.Keys.Any(name => !extracted.Contains(name)))throw new InvalidDataException("The package is missing listed files.");File.WriteAllBytes(Path.Combine(target,"manifest.json"),manifestBytes);ZipArchiveEntry? signatureEntry=zip.GetEntry("manifest.sig");
        // The old Current becomes Previous. The last cancellation check runs before Save, and once
        // Save returns the folder is kept.
        signatureEntry!.ExtractToFile(Path.Combine(target,"manifest.sig"));var state=new VersionChange(new ArchiveDescriptor(directoryName,manifest.Version,origin),previous?.Current);cancellationToken.ThrowIfCancellationRequested();Save(state);committed=true;return state;
        }finally{if(!committed&&Directory.Exists(target))Directory.Delete(ResolveInside(versionsDirectory,directoryName),true);}}}
    /// <summary>
    /// Downloads the newest release and imports it, recording the archive's SHA-256 as its origin.
    /// </summary>
    public async Task<VersionChange> InstallLatestAsync(AssetReference release,HttpMessageHandler handler,CancellationToken cancellationToken=default)
    {
        // The downloader and the temporary download are both disposed when the method returns,
        // after the import has finished reading the file.
        using var downloader=new ReleaseDownloader(handler);
        using TempDownload download=await downloader.DownloadAsync(release,cancellationToken).ConfigureAwait(false);
        await using Stream archive=File.OpenRead(download.FilePath);
        // The lowercase hex hash of the whole archive is passed to ImportArchive as the origin.
        string hash=Convert.ToHexString(await SHA256.HashDataAsync(archive,cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
        // Hashing reads to the end of the stream, so the position is reset before the zip reader
        // opens it.
        archive.Position=0;
        return ImportArchive(archive,null,hash,null,null,cancellationToken);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public VersionChange Rollback(){string lockPath=Path.Combine(Root,".lock");
    // The lock file is opened with FileMode.Open, so a root where no import has ever run fails
    // here. LocateExecutable is called first so that rollback to a folder with no launcher is refused
    // before the state changes. Rolling back swaps Current and Previous, so calling it twice
    // returns to the version you started from.
    using(new FileStream(lockPath,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){var state=LoadState()??throw new InvalidOperationException("No version is installed.");ArchiveDescriptor previous=state.Previous??throw new InvalidOperationException("No previous version to roll back to.");LocateExecutable(previous);var rolledBack=new VersionChange(previous,state.Current);Save(rolledBack);return rolledBack;}}
    /// <summary>
    /// The state is written to a uniquely named temp file and then moved over state.json. A failed
    /// write therefore leaves the old state file as it was.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void Save(VersionChange state){string tempPath=Path.Combine(Root,"state."+Guid.NewGuid().ToString("N")+".tmp");File.WriteAllText(tempPath,JsonSerializer.Serialize(state,JsonOptions));File.Move(tempPath,StatePath,true);}
    /// <summary>
    /// Blank paths, paths with a colon, rooted paths, and any segment that is ".." or ends in a dot
    /// or space are refused. The resolved path must start with the base plus a separator, so the
    /// base itself is also refused.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private static string ResolveInside(string baseDirectory,string relativePath){if(!string.IsNullOrWhiteSpace(relativePath)&&!relativePath.Contains(':')&&!Path.IsPathRooted(relativePath)&&!relativePath.Split(new[]{'/','\\'}).Any(part=>part==".."||part.EndsWith('.')||part.EndsWith(' '))){string fullPath=Path.GetFullPath(Path.Combine(baseDirectory,relativePath));if(!fullPath.StartsWith(Path.GetFullPath(baseDirectory)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The path leaves the target directory.");return fullPath;}throw new InvalidDataException("The path is not allowed.");}
}
