using System;
using System.Collections.Concurrent;
using Elsatra.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Elsatra.Services
{
public partial class ElsatraAIService
{
    public async IAsyncEnumerable<string> StreamChatAsync(
        IReadOnlyList<ChatTurn> history,
        ScopeContext? scope,
        IReadOnlyList<AiAttachment>? attachments,
        bool autonomousMode = false,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!_opts.IsConfigured)
        {
            yield return Frame.Error("The Elsatra AI service is not configured (missing AzureOpenAI settings).");
            // Early exits still end with the "[DONE]" terminator after the error frame.
            yield return Frame.Done;
            yield break;
        }

        if (history is null || history.Count == 0)
        {
            yield return Frame.Error("No prompt provided.");
            yield return Frame.Done;
            yield break;
        }

        // Personalize the system prompt with the logged-in user's actual name (Microsoft
        // Graph) so the composer signs emails properly and can answer identity questions.
        // Non-fatal: if the lookup fails we just omit the line and the model stays generic.
        var userName = string.Empty;
        try { userName = (await _graph.GetMyDisplayNameAsync()) ?? string.Empty; } catch { }
        var systemContent = string.IsNullOrWhiteSpace(userName)
            ? SystemPrompt
            : SystemPrompt +
              "\nThe signed-in user's name is \"" + userName + "\". When you compose an email, " +
              "sign off with this exact name after the closing line — never write \"[Your Name]\" " +
              "or any placeholder.";

        // Order matters: base prompt, then scope boundary, then attachments, all ahead of the
        // conversation turns.
        var msgs = new JArray { Msg("system", systemContent) };
        // A scope without a folder id adds no boundary message.
        if (scope is not null && !string.IsNullOrWhiteSpace(scope.GraphFolderId))
        {
            msgs.Add(Msg("system", BuildScopeBoundary(scope)));
        }
        // Inject any attached files as session context so the
        // model reads them in place instead of having to search the workspace for them.
        var attachContext = BuildAttachmentContext(attachments);
        if (attachContext is not null)
        {
            msgs.Add(Msg("system", attachContext));
        }
        foreach (var t in history)
        {
            // Blank turns are dropped. A history made only of blank turns passes the empty check
            // above and reaches the loop with system messages only.
            if (string.IsNullOrWhiteSpace(t.Content)) continue;
            // Any role other than "assistant", in any casing and including "system" or null, is
            // sent as "user", so history turns can never add system instructions.
            var role = string.Equals(t.Role, "assistant", StringComparison.OrdinalIgnoreCase) ? "assistant" : "user";
            msgs.Add(Msg(role, t.Content));
        }

        await foreach (var frame in StreamHandleMessageAsync(msgs, autonomousMode, ct))
        {
            yield return frame;
        }
    }
}
}
