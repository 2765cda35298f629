using System.Security.Cryptography;
using System.Text.Json;

namespace Lorvitor.Licensing;

/// <summary>
/// The client side of the subscription protocol.
///
/// Start/Stop changes run through the same lock as activation and refresh.
/// One caller performs server I/O at a time, and the result is applied
/// before the call completes.
/// </summary>
public sealed class SubscriptionSession : IDisposable
{
    private readonly object gate = new();
    // The server calls are transport-bound, not CPU-bound. A one-slot gate
    // serializes start/stop/activate/refresh server calls without blocking a
    // thread behind the network.
    private readonly SemaphoreSlim transportGate = new(1, 1);
    private readonly Dictionary<string, long> leases =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> running = new(StringComparer.Ordinal);
    private readonly Func<long> monotonic;
    private readonly Timer heartbeat;
    private readonly LicenseClient? client;

    private bool disposed;
    private Subscription? snapshot;
    private string status;
    private Action? changed;

    public string Status { get { lock (gate) return status; } }

    /// False when the host did not embed enforceable licensing.
    public bool Configured => client is not null;

    /// A placeholder when licensing is not enforced.
    public string DeviceId =>
        client?.DeviceId ?? "—";

    public Subscription? Snapshot { get { lock (gate) return snapshot; } }

    /// Throws when licensing is not enforced in this build.
    public LicenseClient Client =>
        client ?? throw new LicenseDeniedException(
            "licensing is not enforced in this build",
            "not-enforced");

    public event Action? Changed { add => changed += value; remove => changed -= value; }

    public SubscriptionSession(LicenseClient? client,
        Func<long>? monotonic = null)
    {
        status = "Not running";
        this.client = client;
        this.monotonic = monotonic ?? (() => Environment.TickCount64);
        if (client is null) status = "Licensing is not enforced in this build";
        var half = TimeSpan.FromSeconds(
            LicenseLimits.HeartbeatSeconds / 2.0);
        // Heartbeats fire every half lease period, first after one half-period, so a lease is
        // renewed before it lapses.
        heartbeat = new Timer(_ => _ = HeartbeatAsync(),
            null, half, half);
    }

    /// An unenforced session when there is no embedded key. Other I/O and
    /// cryptographic failures outside storage access must surface.
    public static SubscriptionSession OpenDefault()
    {
        var configuration = LicenseConfiguration.Embedded();
        if (configuration is null) return new SubscriptionSession(null);
        var journal = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "Lorvitor", LicenseLimits.JournalFileName);
        try
        {
            var device = DeviceIdentity.OpenWindows(journal);
            return new SubscriptionSession(
                new LicenseClient(configuration, device));
        }
        catch (Exception error) when (
            error is CryptographicException or IOException
                or UnauthorizedAccessException)
        {
            // The initializer runs after the constructor, so this message replaces the
            // not-enforced one.
            return new SubscriptionSession(null) { status = "License storage is unavailable" };
        }
    }

    public bool HasLease(string account)
    {
        // A lease counts only while the account is running and its deadline is still ahead.
        lock (gate)
            return running.Contains(account) &&
                leases.TryGetValue(account, out var expires) &&
                monotonic() < expires;
    }

    private void Apply(ServerReply reply, long requestTime)
    {
        var data = reply.Data;
        if (!data.TryGetProperty("subscription", out var value))
            throw new CryptographicException("missing subscription");
        var parsed = Wire.Read<Subscription>(value);
        var seats = parsed.MaxAccounts;
        // A null MaxAccounts means unlimited and shows as "∞". Zero seats, an expiry not after
        // issue, or missing leases reject the whole reply.
        if ((seats.HasValue && seats.Value < 1) ||
            parsed.ExpiresAt <= reply.IssuedAt || parsed.Leases is null)
            throw new CryptographicException("invalid subscription snapshot");

        lock (gate)
        {
            snapshot = parsed;
            // Leases are rebuilt from each snapshot, so an account missing from the reply loses
            // its lease.
            leases.Clear();
            foreach (var lease in parsed.Leases)
            {
                // Only accounts still marked running regain a lease. An account stopped while the
                // call was in flight stays released even if the server still lists it.
                if (!running.Contains(lease.Account)) continue;
                // Lease expiry becomes a local monotonic deadline in milliseconds. The remaining
                // seconds are measured against the server's IssuedAt, capped by the subscription
                // expiry, and clamped to 0..LeaseSeconds. For example, requestTime 5000, lease 90
                // s past IssuedAt and LeaseSeconds at least 90 give 95000. Counting from the
                // request time, not the reply time, makes the local deadline fall early rather
                // than late.
                leases[lease.Account] = requestTime +
                    Math.Clamp(
                        Math.Min(lease.ExpiresAt, parsed.ExpiresAt) -
                            reply.IssuedAt, 0, LicenseLimits.LeaseSeconds) *
                    1000;
            }
            status = $"Expires {DateTimeOffset.FromUnixTimeSeconds(parsed.ExpiresAt).ToLocalTime():g} · " +
                     $"{parsed.ActiveAccounts} / {parsed.MaxAccounts?.ToString() ?? "∞"} accounts";
        }
        // Notify outside the lock so a handler may query Snapshot/Status.
        changed?.Invoke();
    }

    public Task ActivateAsync(string key, CancellationToken cancellation = default) =>
        RunAsync("license/v1/activate", new Activation(key.Trim().ToUpperInvariant()), cancellation);

    public Task RefreshAsync(CancellationToken cancellation = default) =>
        RunAsync("license/v1/refresh", new Refresh(), cancellation);

    private async Task RunAsync(string action, object data,
        CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await transportGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // This is read before the call so network delay shortens the local lease instead of
            // stretching it.
            var requestTime = monotonic();
            var reply = await Client.CallAsync(action, data, cancellation)
                .ConfigureAwait(false);
            Apply(reply, requestTime);
        }
        catch (Exception error)
        {
            lock (gate)
            {
                status = error.Message;
                // Only crypto failures and revoked, banned or key denials drop the leases and
                // snapshot. Offline and other errors keep them, so the leases simply run out.
                if (error is CryptographicException ||
                    (error as LicenseDeniedException) is
                        { Code: "revoked" or "banned" or "key" })
                {
                    leases.Clear();
                    snapshot = null;
                }
            }
            // Listeners hear about failures too, outside the lock, before the error is rethrown.
            changed?.Invoke();
            throw;
        }
        finally { transportGate.Release(); }
    }

    private async Task HeartbeatAsync()
    {
        if (disposed || client is null) return;
        string[] accounts;
        lock (gate)
        {
            // Accounts are collected under the lock, but the server call runs outside it.
            accounts = leases
                .Where(x => running.Contains(x.Key) && x.Value > monotonic())
                .Select(x => x.Key).ToArray();
        }
        if (accounts.Length == 0) return;
        try
        {
            await RunAsync("license/v1/heartbeat",
                new HeartbeatRequest(accounts)).ConfigureAwait(false);
        }
        // Heartbeat is a best-effort timer callback: nobody awaits it, and a
        // fault must never tear down the process. Any failure (denial, offline,
        // crypto) just leaves the leases to expire naturally.
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    public async Task StartAsync(string account, CancellationToken cancellation = default)
    {
        // The account must be running before the call, or Apply would drop its lease from the
        // reply.
        lock (gate) running.Add(account);
        try
        {
            await RunAsync("license/v1/start", new AccountRequest(account),
                cancellation).ConfigureAwait(false);
            // A successful reply that grants no live lease still counts as a failed start.
            if (!HasLease(account))
                throw new LicenseDeniedException("authorization lapsed", "expired");
        }
        catch
        {
            // A failed start leaves no running mark or lease behind.
            lock (gate)
            {
                running.Remove(account);
                leases.Remove(account);
            }
            throw;
        }
    }

    public void Stop(string account)
    {
        // Local release happens first and synchronously. The server stop is queued behind any call
        // in progress.
        lock (gate)
        {
            running.Remove(account);
            leases.Remove(account);
        }
        _ = StopCoreAsync(account);
    }

    private async Task StopCoreAsync(string account)
    {
        try
        {
            await RunAsync("license/v1/stop", new AccountRequest(account))
                .ConfigureAwait(false);
        }
        // Nobody can await the Stop result: the caller schedules us and walks
        // away, and the authoritative local removal already happened under the
        // lock above. So the best-effort release swallows failure.
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    public void Dispose()
    {
        // RunAsync and the heartbeat check this flag, so no new call starts after disposal.
        disposed = true;
        heartbeat.Dispose();
        lock (gate) leases.Clear();
        // The client is disposed only after any in-flight call releases the transport gate.
        _ = ReleaseAsync();
    }

    private async Task ReleaseAsync()
    {
        // Waiting on the gate keeps the client alive until the current call completes.
        await transportGate.WaitAsync().ConfigureAwait(false);
        try { client?.Dispose(); } finally { transportGate.Release(); }
    }
}
