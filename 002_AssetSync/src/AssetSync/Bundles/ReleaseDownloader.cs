/*
 * Looks up the latest GitHub release of the configured repository, picks one asset from its asset
 * list and streams it into a uniquely named temp zip file, returning that path with the release
 * tag and asset name. A single HttpClient with fixed headers and a 15-minute timeout serves both
 * the release lookup and the download. Assets are matched by MatchesAssetPattern first; a built-in
 * name filter is used only when no asset name is configured. Size is capped by the Content-Length
 * header and again by a running byte count, and the temp file is deleted if any step after its
 * naming fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AssetSync.Bundles;

internal sealed class ReleaseDownloader : IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Upper bound in bytes for the downloaded archive, 2,000,000,000 unless the caller passes
    /// another value.
    /// </summary>
    private readonly long _maximumArchiveBytes;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal ReleaseDownloader(HttpMessageHandler handler, long maximumArchiveBytes = 2_000_000_000L)
    {
        _maximumArchiveBytes = maximumArchiveBytes;
        // The handler is not disposed with the client, so the caller keeps ownership of it and
        // must dispose it separately.
        _httpClient = new HttpClient(handler, disposeHandler: false);
        _httpClient.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("LORVITOR_Updater", "1.0"));
        _httpClient.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        _httpClient.Timeout = TimeSpan.FromMinutes(15);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<TempDownload> DownloadAsync(AssetReference settings, CancellationToken cancellationToken = default)
    {
        string requestUri = "https://api.github.com/repos/" + settings.Repository + "/releases/latest";
        using HttpResponseMessage releaseResponse = await _httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (!releaseResponse.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("GitHub release lookup failed ("
                                                + ((int)releaseResponse.StatusCode).ToString() + ").");
        }

        await using Stream releaseStream = await releaseResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        using JsonDocument releaseDocument = await JsonDocument.ParseAsync(releaseStream, cancellationToken: cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        JsonElement release = releaseDocument.RootElement;
        // A missing or null tag_name yields an empty string rather than an error.
        string releaseTag = (release.TryGetProperty("tag_name", out var tagElement) ? tagElement.GetString() : "") ?? "";
        if (!release.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("GitHub latest release did not include an asset list.");
        }

        JsonElement? selectedAsset = null;
        // The first asset whose name matches wins, and any later matches are ignored.
        foreach (JsonElement item in assets.EnumerateArray())
        {
            if (item.TryGetProperty("name", out var nameElement) && nameElement.GetString() is string candidateName && MatchesAssetPattern(candidateName, settings.AssetName))
            {
                selectedAsset = item;
                break;
            }
        }

        // With a blank AssetName, MatchesAssetPattern returns false for every asset, so the loop
        // selects nothing and this filter decides alone. A non-blank pattern that matches nothing
        // gets no fallback and ends in the exception below.
        if (string.IsNullOrWhiteSpace(settings.AssetName))
        {
            selectedAsset = selectedAsset ?? assets.EnumerateArray().FirstOrDefault((JsonElement asset) =>
            {
                string name = asset.TryGetProperty("name", out var nameElement) ? nameElement.GetString() ?? "" : "";
                return name.StartsWith("APP_ASSET_PREFIX", StringComparison.OrdinalIgnoreCase)
                       && name.EndsWith("-win64.zip", StringComparison.OrdinalIgnoreCase)
                       && !name.Contains("update", StringComparison.OrdinalIgnoreCase)
                       && !name.Contains("APP_ASSET_EXCLUDED", StringComparison.OrdinalIgnoreCase);
            });
        }

        // This also rejects a selected element that is not an object or whose download URL is
        // missing or blank.
        if (!selectedAsset.HasValue || selectedAsset.Value.ValueKind != JsonValueKind.Object
            || !selectedAsset.Value.TryGetProperty("browser_download_url", out var urlElement)
            || string.IsNullOrWhiteSpace(urlElement.GetString()))
        {
            throw new InvalidDataException("No Windows update zip was found on the release.");
        }

        string downloadUrl = urlElement.GetString() ?? "";
        // If the asset has no name string, the configured AssetName is reported instead.
        string assetName = (selectedAsset.Value.TryGetProperty("name", out var assetNameElement) ? assetNameElement.GetString() : null) ?? settings.AssetName;
        // Only absolute https URLs are accepted, so relative or http links fail before any file is
        // created.
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uriResult) || uriResult.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("GitHub update asset URL is invalid or not HTTPS.");
        }

        // The GUID in "N" format has no dashes. Because FileMode.CreateNew is used below, opening
        // the file fails instead of overwriting an existing one.
        string tempFilePath = Path.Combine(Path.GetTempPath(), "LORVITOR-update-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using HttpResponseMessage downloadResponse = await _httpClient.GetAsync(uriResult, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (!downloadResponse.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("Update download failed ("
                                                    + ((int)downloadResponse.StatusCode).ToString() + ").");
            }

            long? contentLength = downloadResponse.Content.Headers.ContentLength;
            // When the header is absent, contentLength is null, the comparison is false, and only
            // the streaming count below enforces the limit.
            if (contentLength > _maximumArchiveBytes)
            {
                throw new InvalidDataException("Update download exceeds maximum allowed size.");
            }

            await using Stream downloadStream = await downloadResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await using (FileStream fileStream = new FileStream(tempFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                byte[] buffer = new byte[81920];
                long totalBytes = 0L;
                int bytesRead;
                while ((bytesRead = await downloadStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)) != 0)
                {
                    totalBytes += bytesRead;
                    // The check runs before the write, so a chunk that crosses the limit is never
                    // written. For example, with a limit of 100, reads of 80 and then 30 give 110
                    // and throw with 80 bytes on disk, which the catch then deletes.
                    if (totalBytes > _maximumArchiveBytes)
                    {
                        throw new InvalidDataException("Update download exceeds maximum allowed size.");
                    }

                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
            }

            // The file stays on disk after return, and the TempDownload carries its path to the
            // caller.
            return new TempDownload(tempFilePath, releaseTag, assetName);
        }
        catch
        {
            try
            {
                // Errors from deleting are swallowed so that the original exception, not a cleanup
                // failure, reaches the caller.
                File.Delete(tempFilePath);
            }
            catch
            {
                // ignored
            }

            throw;
        }
    }

    /// <summary>
    /// Matching is ordinal. A pattern without '*' must equal the name exactly, and a pattern with
    /// more than one '*' never matches. For example, "app-*.zip" against "app-1.zip" splits into
    /// "app-" and ".zip", and 9 &gt;= 8 gives true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool MatchesAssetPattern(string name, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return false;
        }

        int star = pattern.IndexOf('*');
        if (star < 0)
        {
            return string.Equals(name, pattern, StringComparison.Ordinal);
        }

        if (pattern.IndexOf('*', star + 1) >= 0)
        {
            return false;
        }

        string prefix = pattern.Substring(0, star);
        string suffix = pattern.Substring(star + 1);
        if (!name.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        if (!name.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }

        // This stops the prefix and suffix from overlapping. For example, "ab*ba" against "aba"
        // passes both the StartsWith and EndsWith tests, but 3 < 4 gives false.
        return name.Length >= prefix.Length + suffix.Length;
    }

    public void Dispose()
    {
        // This releases the client only, because the handler was attached with disposeHandler
        // false.
        _httpClient.Dispose();
    }
}
