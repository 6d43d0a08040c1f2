/*
 * Immutable account details with value equality; every field except Active may be null.
 */
namespace Elsatra.Services
{
    public sealed record AccountInfo(
        string? Id, string? Email, string? Name, string? Photo, string? TenantName, bool Active
    );
}
