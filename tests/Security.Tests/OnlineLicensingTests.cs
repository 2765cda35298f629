/*
 * Tests for the online licence client, the subscription session, the device identity and update
 * downloads, run against TestLicenseServer, an in-process HttpMessageHandler handed to
 * LicenseClient. The server answers challenge requests with a signed Challenge. It answers every
 * other action with a signed ServerReply whose success, code and message follow what Grant
 * returns, and its hooks let a test alter the challenge, the reply or the signing key. Each test
 * has its own temporary folder holding the device journal, so every test makes its own device key
 * and the folder is deleted afterwards.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Lorvitor.Licensing;

namespace Security.Tests;

/// <summary>The test's own licence server, reached only through LicenseClient's handler parameter.</summary>
internal sealed class TestLicenseServer : HttpMessageHandler
{
    /// <summary>
    /// Its public half goes into the client configuration, so replies signed by any other key must
    /// fail.
    /// </summary>
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// When set, it signs instead of Key.
    /// </summary>
    public ECDsa? Signer;
    public Func<Challenge, Challenge> ChangeChallenge = challenge => challenge;
    public Func<ServerReply, ServerReply> ChangeReply = reply => reply;
    /// <summary>
    /// Returns the reply data for a request; null means a refusal with code "key".
    /// </summary>
    public Func<ClientRequest, object?> Grant = _ => null;
    public byte[] Download = [];
    public readonly List<string> Actions = [];

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Each client gets the device identity kept in the given journal and uses this handler as its
    /// transport.
    /// </summary>
    public LicenseClient Client(string journal) =>
        new(new LicenseConfiguration("https://license.test/", Key.ExportSubjectPublicKeyInfoPem()), DeviceIdentity.OpenWindows(journal), this, new string('a', 64));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Strips "/v1/", leaving names like "license/v1/activate", which Actions records.
        var path = request.RequestUri!.AbsolutePath["/v1/".Length..];
        object answer;
        if (path == "challenge")
        {
            var asked = (await request.Content!.ReadFromJsonAsync<ChallengeRequest>(Wire.Json, cancellationToken))!;
            // The challenge echoes the device and action asked for and stays valid for 60 seconds;
            // ChangeChallenge may alter it before signing.
            answer = Wire.Sign(ChangeChallenge(new Challenge(Guid.NewGuid().ToString("N"), asked.DeviceId, asked.Action, Now, Now + 60)), Signer ?? Key);
        }
        else
        {
            // The signed payload is read here without checking its signature.
            var signed = (await request.Content!.ReadFromJsonAsync<SignedMessage>(Wire.Json, cancellationToken))!;
            var client = JsonSerializer.Deserialize<ClientRequest>(Convert.FromBase64String(signed.Payload), Wire.Json)!;
            Actions.Add(path);
            // Download bytes are returned raw and unsigned, so only the client's checks against
            // the descriptor guard them.
            if (path == "update/download")
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new MemoryStream(Download)) };
            var data = Grant(client);
            // The reply is bound to the request's path, challenge and device. Ok is true only when
            // Grant returned data, and refusals carry code "key" with a fixed message.
            answer = Wire.Sign(ChangeReply(new ServerReply("lorvitor", path, client.ChallengeId, client.DeviceId, Now, Now + 60,
                data is not null, data is null ? "key" : "", data is null ? "The key is not known." : "", Wire.Data(data))), Signer ?? Key);
        }

        return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(answer, options: Wire.Json) };
    }
}

public sealed class OnlineLicensingTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("online").FullName;
    private readonly TestLicenseServer server = new();

    private string Journal => Path.Combine(folder, "device", LicenseLimits.JournalFileName);

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// One lease per account, each running 90 seconds; the leased count equals the number of
    /// accounts.
    /// </summary>
    private static object Subscription(int? seats, long expires, params string[] accounts) =>
        new { subscription = new Subscription("sub-1", expires, seats, accounts.Length, accounts.Select(account => new Lease(account, TestLicenseServer.Now + 90)).ToArray()) };

    [Fact]
    public async Task RefusedActivationShowsTheServersMessage()
    {
        using var session = new SubscriptionSession(server.Client(Journal));
        // The padded key is still sent, and the refusal leaves the server's message as Status and
        // no snapshot.
        var denied = await Assert.ThrowsAsync<LicenseDeniedException>(() => session.ActivateAsync(" abcd-1234 "));
        Assert.Equal(("key", "The key is not known."), (denied.Code, session.Status));
        Assert.Null(session.Snapshot);
        Assert.Equal(["license/v1/activate"], server.Actions);
    }

    [Fact]
    public async Task GrantedSubscriptionStartsAndStopsAnAccountLease()
    {
        // A five-seat snapshot valid for an hour. After the refresh the session reports no lease
        // for "acct" until StartAsync takes one.
        server.Grant = request => Subscription(5, TestLicenseServer.Now + 3600, "acct");
        using var session = new SubscriptionSession(server.Client(Journal));
        await session.RefreshAsync();
        Assert.Equal(5, session.Snapshot!.MaxAccounts);
        Assert.False(session.HasLease("acct"));
        await session.StartAsync("acct");
        Assert.True(session.HasLease("acct"));
        Assert.EndsWith("1 / 5 accounts", session.Status);
        session.Stop("acct");
        Assert.False(session.HasLease("acct"));

        // A grant with no seats and no accounts makes StartAsync fail as "expired" with no lease
        // held, and by then a stop action has reached the server.
        server.Grant = _ => Subscription(null, TestLicenseServer.Now + 3600);
        var lapsed = await Assert.ThrowsAsync<LicenseDeniedException>(() => session.StartAsync("other"));
        Assert.Equal(("expired", "authorization lapsed"), (lapsed.Code, lapsed.Message));
        Assert.False(session.HasLease("other"));
        Assert.Contains("license/v1/stop", server.Actions);
    }

    [Fact]
    public async Task SnapshotWithoutSeatsOrExpiringBeforeIssueIsRejected()
    {
        using var session = new SubscriptionSession(server.Client(Journal));
        // Zero seats, an expiry before issue and a reply without a subscription each throw, and no
        // snapshot is kept.
        server.Grant = _ => Subscription(0, TestLicenseServer.Now + 3600);
        await Assert.ThrowsAsync<CryptographicException>(() => session.RefreshAsync());
        server.Grant = _ => Subscription(5, TestLicenseServer.Now - 1);
        await Assert.ThrowsAsync<CryptographicException>(() => session.RefreshAsync());
        server.Grant = _ => new { other = 1 };
        await Assert.ThrowsAsync<CryptographicException>(() => session.RefreshAsync());
        Assert.Null(session.Snapshot);
    }

    [Fact]
    public async Task ClientRejectsChallengesAndRepliesBoundElsewhereOrSignedByAnotherKey()
    {
        using var client = server.Client(Journal);
        // Each action breaks one binding: the challenge's device, action or lifetime, the reply's
        // challenge, action or device, or the signing key.
        var tampered = new List<Action>
        {
            () => server.ChangeChallenge = challenge => challenge with { DeviceId = "other" },
            () => server.ChangeChallenge = challenge => challenge with { Action = "other" },
            () => server.ChangeChallenge = challenge => challenge with { ExpiresAt = challenge.ServerTime },
            () => server.ChangeReply = reply => reply with { ChallengeId = "other" },
            () => server.ChangeReply = reply => reply with { Action = "other" },
            () => server.ChangeReply = reply => reply with { DeviceId = "other" },
            () => server.Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256),
        };
        foreach (var tamper in tampered)
        {
            (server.ChangeChallenge, server.ChangeReply, server.Signer) = (c => c, r => r, null);
            tamper();
            await Assert.ThrowsAsync<CryptographicException>(() => client.CallAsync("license/v1/refresh", new Refresh()));
        }
    }

    [Fact]
    public void DeviceKeyIsMadeOnceAndKeptInItsJournal()
    {
        using var first = DeviceIdentity.OpenWindows(Journal);
        using var again = DeviceIdentity.OpenWindows(Journal);
        Assert.Equal(first.Id, again.Id);
        // The id is the hash of the device's public key, and reopening the same journal gives the
        // same id.
        Assert.Equal(Wire.Hash(Convert.FromBase64String(first.PublicKey)), first.Id);
    }

    [Fact]
    public async Task UpdateDescriptorsAreCheckedAndDownloadsVerifiedBeforeTheyAreMoved()
    {
        server.Download = "update body"u8.ToArray();
        var hash = Wire.Hash(server.Download);
        UpdateDescriptor descriptor = new("app", "2.0", hash, server.Download.Length, new string('b', 64));
        server.Grant = _ => descriptor;
        using var client = server.Client(Journal);
        Assert.Equal(descriptor, await client.GetUpdateAsync("app", hash));
        // A wrong kind, a hash other than the requested one, zero size and a short manifest hash
        // are each refused.
        foreach (var wrong in new[] { descriptor with { Kind = "tool" }, descriptor with { Sha256 = new string('c', 64) }, descriptor with { Size = 0 }, descriptor with { ManifestSha256 = "short" } })
        {
            server.Grant = _ => wrong;
            await Assert.ThrowsAsync<InvalidDataException>(() => client.GetUpdateAsync("app", hash));
        }

        var destination = Path.Combine(folder, "update.zip");
        var progress = new List<double>();
        await client.DownloadAsync(descriptor, destination, new Progress<double>(progress.Add));
        Assert.Equal(server.Download, File.ReadAllBytes(destination));
        File.Delete(destination);

        // A body of the same length but different content fails the hash check; a longer body
        // fails the size check. Either way no file starting with update.zip remains.
        server.Download = "update bodx"u8.ToArray();
        await Assert.ThrowsAsync<CryptographicException>(() => client.DownloadAsync(descriptor, destination));
        server.Download = "update body, longer"u8.ToArray();
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(descriptor, destination));
        Assert.Empty(Directory.GetFiles(folder, "update.zip*"));
    }

    [Fact]
    public async Task WithoutAnEmbeddedConfigurationTheSessionIsNotEnforced()
    {
        // This build has no embedded configuration, so the default session is unconfigured and
        // activation is refused as "not-enforced".
        Assert.Null(LicenseConfiguration.Embedded());
        using var session = SubscriptionSession.OpenDefault();
        Assert.False(session.Configured);
        var denied = await Assert.ThrowsAsync<LicenseDeniedException>(() => session.ActivateAsync("ABCD"));
        Assert.Equal(("not-enforced", "licensing is not enforced in this build"), (denied.Code, denied.Message));
        Assert.Throws<InvalidDataException>(() => new LicenseConfiguration("http://license.test/", server.Key.ExportSubjectPublicKeyInfoPem()).Validate());
        Assert.Equal("http://127.0.0.1:5080/", new LicenseConfiguration("http://127.0.0.1:5080", server.Key.ExportSubjectPublicKeyInfoPem()).Validate().AbsoluteUri);
    }
}
