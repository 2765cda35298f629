/*
 * Holds one client licensing request as an immutable record whose Data carries the action's
 * arbitrary JSON payload.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorvitor.Licensing;

/// <summary>
/// Callers omitting the last two arguments get the fixed default version string and a null manifest
/// hash.
/// </summary>
public sealed record ClientRequest(
	string ChallengeId,
	string DeviceId,
	string PublicKey,
	string InstanceId,
	string Action,
	JsonElement Data,
	string ClientVersion = "2026.10.25.1",
	string? BuildManifestSha256 = null
);
