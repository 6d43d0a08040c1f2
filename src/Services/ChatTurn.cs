/*
 * Records for chat messages, the tool calls a message carries, and a folder scope.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Elsatra.Services;

public sealed record ChatTurn(string Role, string Content, List<ChatToolCall>? ToolCalls = null);
public sealed record ChatToolCall(string Id, string Name, string ArgumentsJson);
public sealed record ScopeContext(string GraphFolderId, string DriveId, string PathName, bool IsScopedModel = false)
{
    /// <summary>
    /// Only the folder id decides validity, so DriveId and PathName may be empty.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(GraphFolderId);
}
