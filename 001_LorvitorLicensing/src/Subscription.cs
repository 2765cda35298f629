/*
 * Positional record of a subscription's expiry, optional account cap, active-account count and
 * leases.
 */
namespace Lorvitor.Licensing;

/// <summary>
/// Record equality compares the Leases array by reference, not element by element.
/// </summary>
public sealed record Subscription(string Id, long ExpiresAt, int? MaxAccounts, int ActiveAccounts, Lease[] Leases);
