// Stand-in for the Lorvitor licence server, which these machines lack. It always refuses: it
// answers POST v1/challenge with a signed Challenge for the device and action, and every other
// POST v1/... with a signed ServerReply bound to that challenge, device and action, with Ok = false.
// It makes its own ECDSA P-256 key at start and writes the public half where --public-key says.
// Run it on a loopback address: --urls http://127.0.0.1:5080 --public-key server-public.pem
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Lorvitor.Licensing;

var app = WebApplication.CreateBuilder(args).Build();
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
File.WriteAllText(app.Configuration["public-key"] ?? throw new ArgumentException("--public-key <file> is required."), key.ExportSubjectPublicKeyInfoPem());
var challenges = new ConcurrentDictionary<string, Challenge>();
long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

app.MapPost("v1/challenge", (ChallengeRequest request) =>
{
    var challenge = new Challenge(Guid.NewGuid().ToString("N"), request.DeviceId, request.Action, Now(), Now() + 60);
    challenges[challenge.Id] = challenge;
    return Wire.Sign(challenge, key);
});

app.MapPost("v1/{**action}", (string action, SignedMessage signed) =>
{
    var request = JsonSerializer.Deserialize<ClientRequest>(Convert.FromBase64String(signed.Payload), Wire.Json)!;
    (string code, string message) = ("unavailable", "This licence server is a stand-in and grants no licence.");
    try
    {
        using var device = ECDsa.Create();
        device.ImportSubjectPublicKeyInfo(Convert.FromBase64String(request.PublicKey), out _);
        Wire.Verify<ClientRequest>(signed, device);
        if (!challenges.TryRemove(request.ChallengeId, out var challenge) || challenge.DeviceId != request.DeviceId
            || challenge.Action != action || challenge.ExpiresAt < Now() || request.DeviceId != Wire.Hash(device.ExportSubjectPublicKeyInfo()))
            (code, message) = ("challenge", "The request does not answer a challenge of this server.");
    }
    catch (Exception error) when (error is CryptographicException or FormatException)
    {
        (code, message) = ("signature", "The request is not signed by its device.");
    }

    return Wire.Sign(new ServerReply("lorvitor", action, request.ChallengeId, request.DeviceId, Now(), Now() + 60, false, code, message, Wire.Data(null)), key);
});

app.Run();
