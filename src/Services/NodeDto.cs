/*
 * Immutable records hold node data, id/name pairs, and thumbnail sets whose three sizes may each
 * be null.
 */
namespace Elsatra.Services;

/// <summary>
/// Permission flags default to true when omitted.
/// </summary>
public record NodeDto(
    string Id,
    string Name,
    string Type,
    string? DateModified = null,
    long? Size = null,
    int? ItemCount = null,
    string? WebUrl = null,
    List<ThumbnailSet>? Thumbnails = null,
    bool CanWrite = true,
    bool CanDelete = true,
    bool CanMove = true,
    string? WebDavUrl = null);

public record TrailNodeDto(string Id, string Name);
public record ThumbnailSet(Thumbnail? Small = null, Thumbnail? Medium = null, Thumbnail? Large = null);
