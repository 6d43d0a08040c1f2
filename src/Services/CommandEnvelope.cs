using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

/// <summary>Prepares the prompt text that RunCommandAsync sends to the model.</summary>
public static class AzurePromptGuard
{
    /// <summary>The system prompt, followed by the per-request block when there is one.</summary>
    public static string PromptSafeForModelSystem(string text, string? extra = null)
        => string.IsNullOrEmpty(extra) ? text ?? string.Empty : (text ?? string.Empty) + "\n\n" + extra;

    /// <summary>A user turn, as the user wrote it (the delete flag leaves it unchanged).</summary>
    public static string PromptSafeForModelUser(string text, bool explicitDeleteIntent) => text ?? string.Empty;

    /// <summary>Collapses whitespace so the policy patterns see one plain line.</summary>
    public static string NormalizeForPolicyScan(string? text)
        => Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
}

/// <summary>The planner envelope of a standard (unscoped) command request.</summary>
public static class StandardPlanner
{
    public static void AttachStandardPlannerEnvelope(JObject payload)
        => payload["planner"] = new JObject { ["mode"] = "standard" };
}

/// <summary>The planner of a scoped-model command request.</summary>
public static class AutonomousPlanner
{
    /// <summary>The tools the planner may use, and whether the user asked for a destructive action.</summary>
    public static JToken BuildAutonomousPlanner(JArray tools, bool explicitDestructiveIntent) => new JObject
    {
        ["mode"] = "autonomous",
        ["tools"] = tools,
        ["explicitDestructiveIntent"] = explicitDestructiveIntent,
    };
}

/// <summary>Shapes a reply text as one NDJSON chat chunk.</summary>
public static class ReplyPacing
{
    public static string ToChatChunk(string text, int estimatedTotalTokens)
        => JsonConvert.SerializeObject(new { type = "chat_chunk", text, estimatedTotalTokens }) + "\n";
}
