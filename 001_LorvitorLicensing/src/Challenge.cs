/*
 * Holds a challenge as an immutable value made of an identifier, a device, an action and two long
 * time values.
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

public sealed record Challenge(
    string Id, 
    string DeviceId, 
    string Action, 
    long ServerTime, 
    long ExpiresAt);
