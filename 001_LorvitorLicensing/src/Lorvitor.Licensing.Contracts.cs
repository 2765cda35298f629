/*
 * Carries a request for a challenge, naming a device and an action, as an immutable record
 * compared by value.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorvitor.Licensing;

public sealed record ChallengeRequest(string DeviceId, string Action);
