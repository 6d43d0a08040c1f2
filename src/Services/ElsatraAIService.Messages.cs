/*
 * Builds chat-completion requests, messages and tools for the AI service, and rebuilds tool calls
 * from streamed fragments. The draft-revision call sends one non-streaming request that asks for a
 * JSON reply, and every failure path hands back the caller's draft. For tool use,
 * AccumulateToolCall merges streamed deltas into builders held in index order.
 * AssistantToolCallMsg and ToolMsg then turn those builders into history entries that share call
 * ids. StatusFor and SearchStatus make progress text from a call's arguments, which may still be
 * incomplete while they stream in.
 */
using System.Dynamic;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services
{
    public partial class ElsatraAIService
    {
        /// <summary>
        /// One-shot revision of a draft email (Edit with Copilot). Returns the revised
        /// (subject, body); if the call isn't configured or fails, returns the original draft
        /// untouched so the user never loses their text.
        /// </summary>
        public async Task<(string Subject, string Body)> ReviseEmailAsync(string subject, string body, string instruction)
        {
            // Null inputs become empty strings, so every fallback return gives back non-null
            // values.
            subject ??= string.Empty;
            body ??= string.Empty;
            // An unconfigured service or a blank instruction returns at once, with no HTTP call.
            if (!_opts.IsConfigured || string.IsNullOrWhiteSpace(instruction))
                return (subject, body);

            const string systemPrompt =
@"You are editing a draft email. Apply the user's instruction to the draft below and return the result as STRICT JSON with exactly two string fields: ""subject"" and ""body"". The body uses simple markdown — **bold** for emphasis and lines starting with '- ' for bullets where helpful — with real line breaks. No HTML. Preserve everything the instruction does not ask to change (recipient, key facts, sign-off). Return ONLY the JSON object — no preamble, no code fences.";

            // The draft and the instruction go to the model as one compact JSON string in a single
            // user message.
            var userPayload = new JObject
            {
                ["subject"]     = subject,
                ["body"]        = body,
                ["instruction"] = instruction
            };

            // The json_object response format asks for an object reply, and stream=false means the
            // whole answer arrives as one body that is parsed below.
            var reqBody = new JObject
            {
                ["model"]           = _opts.DeploymentName,
                ["messages"]        = new JArray
                {
                    Msg("system", systemPrompt),
                    Msg("user", userPayload.ToString(Formatting.None))
                },
                ["temperature"]     = 0.4,
                ["stream"]          = false,
                ["response_format"] = new JObject { ["type"] = "json_object" }
            };

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, _chatUrl);

                req.Content = new StringContent(
                    reqBody.ToString(),
                    Encoding.UTF8,
                    "application/json");

                // Gateway authentication is added to the request before it is sent.
                await AddGatewayAuthAsync(req);
                using var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                    return (subject, body);

                var result  = JObject.Parse(await resp.Content.ReadAsStringAsync());
                // The null-conditional chain turns a missing choices entry, message or content
                // into null, which falls back to the draft.
                var content = result["choices"]?[0]?["message"]?["content"]?.ToString();
                if (string.IsNullOrWhiteSpace(content))
                    return (subject, body);

                // Content that is not a JSON object makes Parse throw, and the catch then returns
                // the original draft.
                var parsed     = JObject.Parse(content);
                var newSubject = parsed["subject"]?.ToString();
                var newBody    = parsed["body"]?.ToString();

                // Each field falls back on its own. A reply with a new body but a blank subject
                // keeps the old subject and uses the trimmed new body.
                return (
                    string.IsNullOrWhiteSpace(newSubject) ? subject : newSubject.Trim(),
                    string.IsNullOrWhiteSpace(newBody)    ? body    : newBody.Trim()
                );
            }
            catch
            {
                return (subject, body); // never lose the draft
            }
        }

        /// <summary>
        /// A JSON object body returns its error.message if there is one; otherwise it returns the
        /// raw text cut to 240 characters. A body that does not parse as a JSON object, or a failed
        /// read, gives an empty string.
        /// </summary>
        private static async Task<string?> SafeReadAsync(HttpResponseMessage resp)
        {
            try
            {
                var raw = await resp.Content.ReadAsStringAsync();
                var msg = JObject.Parse(raw)["error"]?["message"]?.ToString();
                return msg ?? (raw.Length > 240 ? raw[..240] : raw);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Wraps a name, a description and a parameters object in the type/function shape used for
        /// a function tool.
        /// </summary>
        private static JObject FunctionTool(string name, string description, JObject parameters) => new()
        {
            ["type"] = "function",
            ["function"] = new JObject
            {
                ["name"] = name,
                ["description"] = description,
                ["parameters"] = parameters
            }
        };

        private static JObject Msg(string role, string content) => new()
        {
            ["role"] = role,
            ["content"] = content
        };

        private static JObject ToolMsg(string toolCallId, string content) => new()
        {
            ["role"] = "tool",
            ["tool_call_id"] = toolCallId,
            ["content"] = content
        };

        /// <summary>
        /// Rebuilds the assistant turn that asked for tools, so it can sit in the history before
        /// the ToolMsg replies with the same ids. Empty text is sent as JSON null content, and
        /// arguments are sent as the accumulated raw string.
        /// </summary>
        private static JObject AssistantToolCallMsg(string text, IEnumerable<ToolCallBuilder> calls)
        {
            var arr = new JArray();
            foreach (var c in calls)
            {
                arr.Add(new JObject
                {
                    ["id"] = c.Id,
                    ["type"] = "function",
                    ["function"] = new JObject
                    {
                        ["name"] = c.Name,
                        ["arguments"] = c.Arguments.ToString()
                    }
                });
            }
            return new JObject
            {
                ["role"] = "assistant",
                ["content"] = string.IsNullOrEmpty(text) ? null : text,
                ["tool_calls"] = arr
            };
        }

        /// <summary>
        /// Streamed tool-call deltas are grouped by their index, and a missing index counts as 0.
        /// The first delta for an index creates a builder, later ones set id and name only when
        /// present and append argument text. The sorted dictionary keeps the calls in index order.
        /// Two deltas at index 0 carrying {"a": and 1} build {"a":1}.
        /// </summary>
        private static void AccumulateToolCall(SortedDictionary<int, ToolCallBuilder> acc, JToken tc)
        {
            var index = tc["index"] is { } idxTok ? idxTok.Value<int>() : 0;
            if (!acc.TryGetValue(index, out var builder))
            {
                builder = new ToolCallBuilder();
                acc[index] = builder;
            }

            var id = tc["id"]?.ToString();
            if (!string.IsNullOrEmpty(id)) builder.Id = id;

            var fn = tc["function"];
            var name = fn?["name"]?.ToString();
            if (!string.IsNullOrEmpty(name)) builder.Name = name;

            var argsFragment = fn?["arguments"]?.ToString();
            // Only a null fragment is skipped; an empty one appends nothing.
            if (argsFragment != null) builder.Arguments.Append(argsFragment);
        }

        /// <summary>
        /// Unknown tool names fall through to a generic "Running" line. NonEmpty supplies
        /// placeholder text while an argument is still missing or unparsable.
        /// </summary>
        private static string StatusFor(ToolCallBuilder call) => call.Name switch
        {
            "SearchWorkspace"     => SearchStatus(call),
            "GetUpcomingMeetings" => "Analyzing your calendar for the next 24 hours...",
            "ReadFileContent"     => $"Extracting content from {NonEmpty(TryGetArg(call, "fileName"), "the document")}...",
            "RankFiles"           => $"Ranking files (sortBy=\"{NonEmpty(TryGetArg(call, "sortBy"), "size")}\", order=\"{NonEmpty(TryGetArg(call, "order"), "desc")}\")...",
            "EnumerateFolder"     => $"Reading folder contents (folderId=\"{TryGetArg(call, "folderId")}\")...",
            "LookupPerson"        => $"Looking up {NonEmpty(TryGetArg(call, "name"), "the recipient")}...",
            "ShareToTeams"        => "Preparing a Teams message...",
            "ListFileVersions"    => $"Fetching version history for {NonEmpty(TryGetArg(call, "fileName"), "the file")}...",
            "SearchRecycleBin"    => "Searching the recycle bin for items from this folder...",
            "TransferToAccount"   => "Resolving the destination account and folder...",
            _                     => $"Running {call.Name}..."
        };

        /// <summary>
        /// Lists only the filters with non-empty values, in a fixed order. With fileType "pdf" and
        /// minSizeBytes "1000" the result ends with (Filters applied: type="pdf",
        /// minSizeBytes="1000")...
        /// </summary>
        private static string SearchStatus(ToolCallBuilder call)
        {
            var query = TryGetArg(call, "query");
            var parts = new List<string>();
            void add(string key, string label)
            {
                var value = TryGetArg(call, key);
                if (!string.IsNullOrEmpty(value)) parts.Add($"{label}=\"{value}\"");
            }
            add("fileType",      "type");
            add("modifiedAfter", "modifiedAfter");
            add("modifiedBefore","modifiedBefore");
            add("minSizeBytes",  "minSizeBytes");
            add("maxSizeBytes",  "maxSizeBytes");

            var headline = $"Searching your workspace for \"{query}\"";
            return parts.Count > 0
                ? $"{headline} (Filters applied: {string.Join(", ", parts)})..."
                : $"{headline}...";
        }

        /// <summary>
        /// Re-parses the full accumulated argument text on each call. Incomplete JSON from
        /// mid-stream throws and yields an empty string, and so does a missing key.
        /// </summary>
        private static string TryGetArg(ToolCallBuilder call, string key)
        {
            try
            {
                var obj = JObject.Parse(call.Arguments.ToString());
                return obj[key]?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Whitespace-only values count as empty and get the fallback.
        /// </summary>
        private static string NonEmpty(string value, string fallback)
            => string.IsNullOrWhiteSpace(value) ? fallback : value;

        /// <summary>
        /// Replaces square brackets with parentheses; null and empty strings are returned
        /// unchanged.
        /// </summary>
        private static string NoBrackets(string s)
            => string.IsNullOrEmpty(s) ? s : s.Replace('[', '(').Replace(']', ')');
    }
}
