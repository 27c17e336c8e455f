/*
 * Holds an account's expiry time, a no-expiry flag and a status.
 */
namespace Galvato.Core;

public sealed record XtreamAccountInfo(DateTimeOffset? ExpiresAtUtc, bool NoExpiry, string Status);
