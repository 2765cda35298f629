/*
 * Talks to a license server in two signed steps. Each call first fetches a server-signed challenge
 * for the action and checks it with the configured public key. It then posts a device-signed
 * request carrying the challenge id and verifies the signed reply the same way. Update checks and
 * downloads use this exchange, and a download streams to a temporary file that must match the
 * descriptor's size and SHA-256 before it replaces the destination. The instance owns the
 * HttpClient and the device identity and releases both in Dispose.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Lorvitor.Licensing;

public sealed class LicenseClient : IDisposable {
    private readonly HttpClient Http;
    private readonly DeviceIdentity Id;
    private readonly string Key;
    private readonly string? Manifest;
    /// <summary>
    /// Made once per client as 32 hex characters with no dashes, and sent in every request, so two
    /// clients on one device send different values.
    /// </summary>
    public string InstanceId { get; } = Guid.NewGuid().ToString("N");
    public string DeviceId => Id.Id;
    public LicenseClient(LicenseConfiguration configuration, DeviceIdentity device, HttpMessageHandler? handler = null, string? buildManifestSha256 = null) {
        Id = device;
        Key = configuration.PublicKeyPem;
        string manifest = Path.Combine(AppContext.BaseDirectory, "lorvitor-application-manifest.json");
        // An explicit hash wins; otherwise the manifest file beside the application is hashed, and
        // with neither the requests carry null.
        Manifest = buildManifestSha256 ?? (File.Exists(manifest) ? Wire.Hash(File.ReadAllBytes(manifest)) : null);
        Uri server = configuration.Validate();
        if (handler is null) {
            // Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode in the
            // callers.
            HttpClientHandler client = new() { AllowAutoRedirect = false };
            string? pin = configuration.LoopbackCertificateSha256;
            // With a pin set, the certificate must pass normal validation, be inside its validity
            // window and match the pin, compared ignoring case because GetCertHashString returns
            // uppercase hex; a caller-supplied handler bypasses all of this.
            if (pin is not null) client.ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                certificate is not null && errors == System.Net.Security.SslPolicyErrors.None && DateTime.UtcNow >= certificate.NotBefore.ToUniversalTime() && DateTime.UtcNow <= certificate.NotAfter.ToUniversalTime()
                && certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256).Equals(pin, StringComparison.OrdinalIgnoreCase);
            handler = client;
        }
        Http = new HttpClient(handler) { BaseAddress = server, Timeout = TimeSpan.FromSeconds(30) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("LorvitorLicensing/2027.20.3");
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private async Task<ClientRequest> Sign(string action, object? data, CancellationToken cancellation) {
        using HttpResponseMessage response = await Http.PostAsJsonAsync("v1/challenge", new ChallengeRequest(Id.Id, action), Wire.Json, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        SignedMessage signed = await ReadSigned(response, cancellation).ConfigureAwait(false);
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(Key);
        Challenge challenge = Wire.Verify<Challenge>(signed, key);
        // The challenge must name this device and action and live from 1 to 120 units by the
        // server's own clock, e.g. ServerTime 1000 with ExpiresAt 1090 passes (90), while
        // ExpiresAt 1000 fails (0).
        if (challenge.DeviceId != Id.Id || challenge.Action != action || challenge.ExpiresAt - challenge.ServerTime <= 0 || challenge.ExpiresAt - challenge.ServerTime > 120) throw new CryptographicException("The license challenge is invalid.");
        // Binds the challenge id to the device key, instance, action, serialized payload, assembly
        // version and manifest hash; callers sign it with the device identity before posting.
        return new ClientRequest(challenge.Id, Id.Id, Id.PublicKey, InstanceId, action, Wire.Data(data), typeof(LicenseClient).Assembly.GetName().Version!.ToString(), Manifest);
    }
    public async Task<ServerReply> CallAsync(string action, object? data, CancellationToken cancellation = default) {
        ClientRequest request = await Sign(action, data, cancellation).ConfigureAwait(false);
        using HttpResponseMessage response = await Http.PostAsJsonAsync("v1/" + action, Id.Sign(request), Wire.Json, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(Key);
        ServerReply reply = Wire.Verify<ServerReply>(await ReadSigned(response, cancellation).ConfigureAwait(false), key);
        // The reply must echo the product, action, challenge and device of this request, with a
        // lifetime of 0 to 120 units inclusive.
        if (reply.Product != "lorvitor" || reply.Action != action || reply.ChallengeId != request.ChallengeId || reply.DeviceId != Id.Id || reply.ExpiresAt - reply.IssuedAt is < 0 or > 120) throw new CryptographicException("The server reply is invalid.");
        // Denial is raised only after the reply has passed signature and binding checks.
        if (!reply.Ok) throw new LicenseDeniedException(reply.Message, reply.Code);
        return reply;
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static async Task<SignedMessage> ReadSigned(HttpResponseMessage response, CancellationToken cancellation) {
        // The buffer limit is 65536 bytes; a larger body throws here before any JSON is parsed.
        await response.Content.LoadIntoBufferAsync(65536L).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<SignedMessage>(Wire.Json, cancellation).ConfigureAwait(false)
            ?? throw new InvalidDataException("The server reply is empty.");
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public async Task<UpdateDescriptor> GetUpdateAsync(string kind, string? hash = null, CancellationToken cancellation = default) {
        UpdateDescriptor descriptor = Wire.Read<UpdateDescriptor>((await CallAsync("update/check", new UpdateRequest(kind, hash), cancellation).ConfigureAwait(false)).Data);
        // When a hash was requested, the descriptor must carry exactly that hash; the size must
        // fit an int and the hash must be 64 hex characters.
        if (descriptor.Kind != kind || (hash is not null && descriptor.Sha256 != hash) || descriptor.Size is <= 0 or > int.MaxValue || descriptor.Sha256.Length != 64 || !descriptor.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("The update descriptor is invalid.");
        // Only "app" updates must carry a manifest hash.
        if (kind == "app" && (descriptor.ManifestSha256 is null || descriptor.ManifestSha256.Length != 64 || !descriptor.ManifestSha256.All(Uri.IsHexDigit)))
            throw new InvalidDataException("The update manifest hash is invalid.");
        return descriptor;
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public async Task DownloadAsync(UpdateDescriptor descriptor, string destination, IProgress<double>? progress = null, CancellationToken cancellation = default) {
        ClientRequest request = await Sign("update/download", new UpdateRequest(descriptor.Kind, descriptor.Sha256), cancellation).ConfigureAwait(false);
        using HttpRequestMessage message = new(HttpMethod.Post, "v1/update/download") { Content = JsonContent.Create(Id.Sign(request), null, Wire.Json) };
        using HttpResponseMessage response = await Http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A response without Content-Length passes here; the read loop still enforces the size.
        if (response.Content.Headers.ContentLength is { } length && length != descriptor.Size) throw new InvalidDataException("The update size does not match.");
        // The unique name beside the destination keeps concurrent downloads apart and keeps the
        // final move in one directory.
        string tmp = destination + "." + Guid.NewGuid().ToString("N") + ".part";
        try {
            using CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // With ResponseHeadersRead the client timeout stops at the headers, so the body read
            // gets its own 30-minute limit, linked to the caller's token.
            source.CancelAfter(TimeSpan.FromMinutes(30));
            await using (Stream stream = await response.Content.ReadAsStreamAsync(source.Token).ConfigureAwait(false)) {
                // CreateNew throws rather than reuse an existing file of the same name.
                await using FileStream output = new(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
                using IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[128 * 1024];
                long total = 0;
                int read;
                while ((read = await stream.ReadAsync(buffer, source.Token).ConfigureAwait(false)) > 0) {
                    total += read;
                    // Aborts as soon as the data exceeds the expected size, before the extra bytes
                    // are written.
                    if (total > descriptor.Size) throw new InvalidDataException("The update is larger than expected.");
                    digest.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), source.Token).ConfigureAwait(false);
                    // Reports a fraction, e.g. 65536 of 262144 bytes gives 0.25.
                    progress?.Report(total / (double)descriptor.Size);
                }
                // Compares lowercase hex, because Convert.ToHexString returns uppercase.
                if (total != descriptor.Size || Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant() != descriptor.Sha256) throw new CryptographicException("The update failed verification.");
            }
            // Runs only after the using block has closed the file, and overwrites any existing
            // destination.
            File.Move(tmp, destination, true);
        }
        finally {
            // After a successful move the temporary file is gone, so this removes only partial
            // files left by a failure or cancellation.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }
    public void Dispose() {
        // The HttpClient also disposes its handler, including one the caller passed in.
        Http.Dispose();
        Id.Dispose();
    }
}
