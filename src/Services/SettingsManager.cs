/*
 * Holds one process-wide identity triple (tenant id, user object id, email) in a static field,
 * which stays null until set and after clearing.
 */
namespace Elsatra.Services;

/// <summary>The identity of the active account, for telemetry.</summary>
public static class SettingsManager
{
    private static (string, string, string)? _identity;

    public static (string, string, string)? GetUserIdentity() => _identity;

    public static void SetUserIdentity(string tenantId, string userObjectId, string email) => _identity = (tenantId, userObjectId, email);

    public static void ClearUserIdentity() => _identity = null;
}
