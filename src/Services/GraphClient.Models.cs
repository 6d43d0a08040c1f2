using System;
using System.Collections.Generic;
using System.Net;

namespace Elsatra.Services;

public record Thumbnail(string Url, int? Width = null, int? Height = null);

public record PasteResult(bool Completed, string OperationId);

public record PasteStatus(
    string Status,
    double? PercentageComplete,
    string? Error = null);

public record MoveFilesResult(int Moved, int Failed, string? FirstError);

/// <summary>Thrown by <see cref="GraphService" /> methods when Microsoft Graph
/// returns a non-success response. Carries the original status code and body
/// so callers can decide how to recover from the failure, or surface a clean
/// message to the user.</summary>
public class GraphApiException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public string ResponseBody { get; }

    /// <summary>
    /// ResponseBody keeps the full text even when Message is cut down to the extracted parts.
    /// </summary>
    public GraphApiException(HttpStatusCode statusCode, string body)
        : base(ExtractMessage(body))
    {
        StatusCode = statusCode;
        ResponseBody = body;
    }

    private static string ExtractMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return "Graph returned an empty error body.";
        try
        {
            var doc = Newtonsoft.Json.Linq.JObject.Parse(body);
            var err = doc["error"];
            // JSON without an "error" property is shown as-is.
            if (err == null) return body;
            // Graph error shape: { error: { code, message, innerError: { message } } }.
            // The innerError message often carries the real diagnostic, so prefer it.
            var msg = err["message"]?.ToString();
            var code = err["code"]?.ToString();
            var innerMsg = err["innerError"]?["message"]?.ToString();
            // Inner message is added only when it differs from the outer one, and then the code is
            // dropped: "Bad request — Invalid path" rather than "Bad request (code:
            // invalidRequest)".
            if (!string.IsNullOrWhiteSpace(innerMsg) && innerMsg != msg)
                return string.IsNullOrWhiteSpace(msg) ? innerMsg : $"{msg} — {innerMsg}";
            if (!string.IsNullOrWhiteSpace(msg))
                return string.IsNullOrWhiteSpace(code) ? msg : $"{msg} (code: {code})";
        }
        catch
        { /* body wasn't JSON — fall through to raw text */ }
        // Reached for non-JSON text, JSON that isn't an object, or an error with no message, so a
        // non-blank body never yields a blank message.
        return body;
    }
}

public record MetadataFieldDto(
    string Name,
    string DisplayName,
    string FieldType,
    bool IsRequired,
    bool IsMultiLine,
    bool IsMultiSelect,
    bool IsReadOnly,
    List<string>? Choices,
    object? CurrentValue);

public record PersonDto(string Id, string DisplayName, string Email, string UserPrincipalName, string? JobTitle = null);
