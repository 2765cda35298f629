/*
 * Positional record pairing an account string with its expiry value.
 */
namespace Lorvitor.Licensing;

public sealed record Lease(string Account, long ExpiresAt);
