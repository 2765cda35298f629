using System.Security.Cryptography;
using System.Text.Json;

namespace Lorvitor.Licensing;

/// <summary>
/// Where the licence server is and the key its replies are signed with. A pinned certificate hash
/// is for a server on this machine.
/// </summary>
public sealed record LicenseConfiguration(string Server, string PublicKeyPem, string? LoopbackCertificateSha256 = null)
{
    /// <summary>
    /// Returns the server's base address. It must be HTTPS, or plain HTTP on a loopback address, and
    /// the key must be a readable PEM.
    /// </summary>
    public Uri Validate()
    {
        if (!Uri.TryCreate(Server, UriKind.Absolute, out Uri? server)
            || !(server.Scheme == Uri.UriSchemeHttps || (server.Scheme == Uri.UriSchemeHttp && server.IsLoopback)))
            throw new InvalidDataException("The license server address must be HTTPS, or HTTP on this machine.");
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(PublicKeyPem);
        return new Uri(server.AbsoluteUri.TrimEnd('/') + "/");
    }

    /// <summary>The configuration embedded in this build, or null when there is none.</summary>
    public static LicenseConfiguration? Embedded()
    {
        using Stream? stream = typeof(LicenseConfiguration).Assembly.GetManifestResourceStream("Assets/licensing/configuration.json");
        return stream is null ? null : JsonSerializer.Deserialize<LicenseConfiguration>(stream, Wire.Json);
    }
}

public static class LicenseLimits
{
    public const int HeartbeatSeconds = 60;
    public const int LeaseSeconds = 180;
    public const string JournalFileName = "device.journal";
}

/// <summary>The body of a refresh request; it carries nothing.</summary>
public sealed record Refresh;
