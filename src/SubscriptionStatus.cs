/*
 * Licensing status read from native JSON, or built as a denial fallback.
 */
namespace IdleOnDuty;

internal sealed record SubscriptionStatus(
    bool Configured,
    bool Allowed,
    string Message,
    DateTimeOffset? OfflineUntil);
