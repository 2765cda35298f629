/*
 * Keeps one lazily opened session for the launcher; Close disposes it so the next read reopens it.
 */
namespace Lorvitor.Licensing.Desktop;

/// <summary>The licence session the launcher's windows share.</summary>
internal static class ClientLicense
{
    private static SubscriptionSession? session;

    public static SubscriptionSession Session => session ??= SubscriptionSession.OpenDefault();

    public static void Close()
    {
        session?.Dispose();
        // Without this reset, Session would keep returning the disposed session.
        session = null;
    }
}
