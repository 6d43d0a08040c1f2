using System.Text.Json.Serialization;

namespace Elsatra.Models;

/// <summary>
/// Represents a single search result across local files, OneDrive, and SharePoint.
/// </summary>
public class SearchResultDto
{
    /// <summary>
    /// Gets the unique identifier for this result.
    /// For local files, this is the full file path.
    /// For remote files, this is the drive item ID.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Gets the display name of the file or folder.
    /// </summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the constructed file path (for display and copy operations).
    /// For local files: the actual file system path.
    /// For remote files: "NodeId: File Name" format.
    /// </summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>
    /// Gets the source type (Local, OneDrive, SharePoint, or Teams).
    /// </summary>
    public SearchSource Source { get; init; }

    /// <summary>
    /// Gets whether this item is a folder (true) or a file (false).
    /// </summary>
    public bool IsFolder { get; init; }

    /// <summary>
    /// Gets the last modified date and time, if available.
    /// </summary>
    public DateTimeOffset? LastModified { get; init; }

    /// <summary>
    /// Gets the file size in bytes, if available.
    /// </summary>
    public long? FileSize { get; init; }

    /// <summary>
    /// Gets the node ID required for launching this item (local file path, drive ID, or site ID).
    /// </summary>
    public string NodeId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the drive item ID of the parent folder, or empty if unavailable (e.g. for local paths).
    /// </summary>
    public string ParentFolderId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the display name/path of the parent folder.
    /// </summary>
    public string ParentFolderName { get; init; } = string.Empty;
}

/// <summary>
/// Identifies the source of a search result.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SearchSource
{
    /// <summary>
    /// Serialized as the member name through JsonStringEnumConverter, so renaming a member changes
    /// stored and transmitted JSON.
    /// </summary>
    Local,
    OneDrive,
    SharePoint,
    Teams
}
