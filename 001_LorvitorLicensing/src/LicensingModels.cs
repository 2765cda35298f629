/*
 * Defines immutable records for update requests and update packages, plus an exception that
 * carries a denial code alongside its message.
 */
namespace Lorvitor.Licensing;

public sealed record UpdateRequest(string Kind, string? Sha256 = null);

public sealed record UpdateDescriptor
    (string Kind,
     string Version,
     string Sha256,
     long Size,
     string? ManifestSha256 = null);

public sealed class LicenseDeniedException(string message, string code) : InvalidOperationException(message)
{
    public string Code { get; } = code;
}
