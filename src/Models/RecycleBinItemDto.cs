namespace Elsatra.Models;

/// <summary>
/// A flat DTO projection of a recycle bin item that survives caching and simple Id-based lookups.
/// </summary>
public class RecycleBinItemDto
{
    /// <summary>
    /// Gets the stable Microsoft Graph Id of the recycle bin item.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Gets the display name of the deleted item.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Gets the original location path (parent folder) where the item resided.
    /// </summary>
    public string OriginalLocation { get; init; } = string.Empty;

    /// <summary>
    /// Gets the deletion timestamp, or null if unavailable.
    /// </summary>
    public DateTimeOffset? DeletedDateTime { get; init; }

    /// <summary>
    /// Gets the display name of the user who deleted the item, or an empty string if unavailable.
    /// </summary>
    public string DeletedBy { get; init; } = string.Empty;

    /// <summary>
    /// Gets the size of the deleted item in bytes, or null if unavailable.
    /// </summary>
    public long? Size { get; init; }
}
