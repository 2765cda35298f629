/*
 * Holds one licensing server reply as an immutable record, leaving its payload as unparsed JSON.
 */
using System.Text.Json;

namespace Lorvitor.Licensing;

public sealed record ServerReply(
    string Product,
    string Action,
    string ChallengeId,
    string DeviceId,
    long IssuedAt,
    long ExpiresAt,
    bool Ok,
    string Code,
    string Message,
    JsonElement Data);
