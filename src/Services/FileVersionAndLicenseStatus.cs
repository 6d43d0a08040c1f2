/*
 * Two records with value equality hold file-version details and license state.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.IO.Pipes;
using Microsoft.Extensions.Configuration;
using System.Net.Http;

namespace Elsatra.Services;

public record FileVersionDto(
    string Id,
    string LastModified,
    string ModifiedBy,
    string ModifiedById,
    long?  Size,
    string DownloadUrl
);

/// <summary>
/// Record equality compares Features by array reference, not by its contents, and four of the
/// fields are nullable.
/// </summary>
public sealed record LicenseStatus(
    bool Licensed,
    string SeatStatus,
    string Tier,
    string[] Features,
    DateTimeOffset? ExpiresUtc,
    bool Grace,
    string? TenantId,
    string? UserOid
);
