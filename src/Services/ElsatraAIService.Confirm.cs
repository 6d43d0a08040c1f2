using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Elsatra.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

public partial class ElsatraAIService
{
    // ---- Tool-call types ----------------------------------------------------
    private sealed class ToolCallBuilder
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public StringBuilder Arguments { get; } = new();
    }

    // ---- Line frame protocol ------------------------------------------------
    // One frame per line. Frames are emitted as the [COMMAND: ...] lines the
    // desktop handles; compose and diff payloads are Base64-encoded JSON.
    private static class Frame
    {
        public const string Done = "[DONE]";
        public static string Status(string message) => $"[STATUS: {message}]";
        public static string RequiresConfirmation(string tool, JObject payload) =>
            $"[REQUIRES_CONFIRMATION: {tool}, {payload.ToString(Formatting.None)}]";
        public static string Navigate(JObject payload) => $"[NAVIGATE: {payload.ToString(Formatting.None)}]";
        /// <summary>
        /// Base64 output has no ']' or line breaks, so the payload cannot end the frame early.
        /// </summary>
        public static string ComposeEmail(JObject payload) =>
            $"[COMPOSE_EMAIL: {Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)))}]";
        public static string ComposeTeams(JObject payload) =>
            $"[COMPOSE_TEAMS: {Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)))}]";
        public static string DocDiff(JObject payload) =>
            $"[DOC_DIFF: {Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)))}]";
        public static string Error(string message) => $"[ERROR: {message}]";
    }

    // ---- Search filters the model can request -------------------------------
    private sealed partial record SearchFilters
    {
        public static readonly SearchFilters None = new(null, null, null, null, null);
    }

    // ---- Entity lookup result -----------------------------------------------
    private sealed record EntityMatch(string Type, string Id, string Name, string Path, string Source, string Url);

    // ---- ElsatraAIService ----------------------------------------------------
    /// <summary>
    /// Resumes a turn that paused for a desktop confirmation. An unknown or already
    /// resolved confirmation yields an <c>[ERROR: ...]</c> line followed by <c>[DONE]</c>.
    /// When <paramref name="approved"/> is true a <c>[STATUS: ...]</c> line is emitted and
    /// the pending action is executed; a failure other than cancellation is reported to the
    /// model via <c>FriendlyError</c>. The outcome (or the decline) is appended to the
    /// transcript as a tool message and the conversation loop continues streaming.
    /// </summary>
    public async IAsyncEnumerable<string> ConfirmAsync(string confirmationId, bool approved,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // TryRemove makes each confirmation single-use: a repeated or concurrent confirm for the
        // same id gets the error frame. The entry is gone before execution, so a failed action
        // cannot be confirmed again.
        if (!_pending.TryRemove(confirmationId, out var p))
        {
            yield return Frame.Error("This confirmation has expired or was already resolved.");
            yield return Frame.Done;
            yield break;
        }

        string result;
        if (approved)
        {
            yield return Frame.Status(ConfirmStatus(p));

            object outcome;
            Exception? error = null;
            // C# forbids yield inside a try with a catch, so the exception is captured here and
            // acted on after the block.
            try
            {
                outcome = await ExecutePendingAsync(p);
            }
            catch (Exception ex)
            {
                error = ex;
                // Failures become a tool result so the model can explain them to the user instead
                // of the stream throwing.
                outcome = new { success = false, error = FriendlyError(ex) };
            }

            // On cancellation the stream ends with no tool message and no [DONE], and the pending
            // entry is already removed.
            if (error is OperationCanceledException)
                yield break;

            result = JsonConvert.SerializeObject(outcome);
        }
        else
        {
            result = JsonConvert.SerializeObject(new
            {
                success = false,
                message = "The user DECLINED. Do NOT perform the operation; acknowledge briefly and offer an alternative."
            });
        }

        // The result must carry the original tool call id so the model can pair it with its
        // request.
        p.Messages.Add(ToolMsg(p.ToolCallId, result));

        await foreach (var line in StreamHandleMessageAsync(p.Messages, false, ct))
            yield return line;
    }
}
