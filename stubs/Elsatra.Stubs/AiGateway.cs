// Plain stand-in for the OpenAI-compatible AI gateway: chat completions at /openai/chat/completions,
// streamed (server-sent events) and not. No model runs here; each answer is computed from the
// request: a user line "tool:<ToolName> <json arguments>" makes it call that tool; after tool
// results it answers with text built from them; otherwise with text built from the user's words.
// A json_object request gets JSON built from the input. Requests need the subscription key.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Stubs;

public static class AiGateway
{
    /// <summary>The key start.sh gives the program (AzureOpenAI__SubscriptionKey).</summary>
    public const string SubscriptionKey = "stub-gateway-key";

    private static JObject _lastRequest = new();

    public static void Map(WebApplication app, Tenant tenant)
    {
        app.MapPost("/openai/chat/completions", async (HttpContext ctx) =>
        {
            if (ctx.Request.Headers["Ocp-Apim-Subscription-Key"].ToString() != SubscriptionKey)
                return Error(401, "401", "Access denied due to invalid subscription key or wrong API endpoint. Make sure to provide a valid key for an active subscription and use a correct regional API endpoint for your resource.");
            JObject body;
            try { body = await Graph.BodyAsync(ctx.Request); }
            catch (JsonException ex) { return Error(400, "invalid_request_error", "We could not parse the JSON body of your request. " + ex.Message); }
            if (body["messages"] is not JArray { Count: > 0 } messages)
                return Error(400, "invalid_request_error", "'messages' is a required property");
            lock (typeof(AiGateway)) _lastRequest = body;

            var (text, calls) = Decide(messages, (string?)body["response_format"]?["type"] == "json_object");
            string id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..24], model = (string?)body["model"] ?? "";
            long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var toolCalls = calls.Select((c, n) => new JObject
            {
                ["id"] = $"call_{id[^8..]}{n}", ["type"] = "function",
                ["function"] = new JObject { ["name"] = c.Name, ["arguments"] = c.Arguments },
            }).ToList();
            string finish = toolCalls.Count > 0 ? "tool_calls" : "stop";

            if ((bool?)body["stream"] != true)
            {
                var message = new JObject { ["role"] = "assistant", ["content"] = text };
                if (toolCalls.Count > 0) message["tool_calls"] = new JArray(toolCalls);
                int prompt = Words(messages.ToString()).Count(), completion = Words(text ?? string.Join(" ", calls.Select(c => c.Arguments))).Count();
                return Graph.Json(new JObject
                {
                    ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                    ["choices"] = new JArray(new JObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
                    ["usage"] = new JObject { ["prompt_tokens"] = prompt, ["completion_tokens"] = completion, ["total_tokens"] = prompt + completion },
                });
            }

            // Streamed: the text a few words per chunk, each tool call's arguments in fragments.
            var deltas = new List<JObject> { new() { ["role"] = "assistant", ["content"] = "" } };
            if (text != null)
                deltas.AddRange(Words(text).Chunk(4).Select(w => new JObject { ["content"] = string.Concat(w) }));
            for (int n = 0; n < toolCalls.Count; n++)
            {
                var first = (JObject)toolCalls[n].DeepClone();
                first["index"] = n;
                first["function"]!["arguments"] = "";
                deltas.Add(new JObject { ["tool_calls"] = new JArray(first) });
                string args = calls[n].Arguments;
                int size = Math.Max(1, (args.Length + 2) / 3);
                deltas.AddRange(args.Chunk(size).Select(part => new JObject
                {
                    ["tool_calls"] = new JArray(new JObject { ["index"] = n, ["function"] = new JObject { ["arguments"] = new string(part) } }),
                }));
            }
            deltas.Add(new JObject()); // the closing chunk carries the finish reason
            ctx.Response.ContentType = "text/event-stream";
            for (int n = 0; n < deltas.Count; n++)
            {
                var chunk = new JObject
                {
                    ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
                    ["choices"] = new JArray(new JObject { ["index"] = 0, ["delta"] = deltas[n], ["finish_reason"] = n == deltas.Count - 1 ? finish : null }),
                };
                await ctx.Response.WriteAsync("data: " + chunk.ToString(Formatting.None) + "\n\n");
                await ctx.Response.Body.FlushAsync();
            }
            await ctx.Response.WriteAsync("data: [DONE]\n\n");
            return Results.Empty;
        });

        // Test control: the last request the gateway was sent, as it was sent.
        app.MapGet("/_stub/openai/last", () => { lock (typeof(AiGateway)) return Graph.Json(_lastRequest); });
    }

    /// <summary>The answer to a conversation: text, or the tool calls its last user turn asks for.</summary>
    private static (string? Text, List<(string Name, string Arguments)> Calls) Decide(JArray messages, bool json)
    {
        var calls = new List<(string, string)>();
        // After tool results: one line per result, named by the call it answers.
        var results = messages.Reverse().TakeWhile(m => (string?)m["role"] == "tool").Reverse().ToList();
        if (results.Count > 0)
        {
            var asked = messages[messages.Count - results.Count - 1]["tool_calls"] as JArray ?? new JArray();
            string NameOf(JToken r) => (string?)asked.FirstOrDefault(c => (string?)c["id"] == (string?)r["tool_call_id"])?["function"]?["name"] ?? "tool";
            return ("Here is what I found.\n" + string.Join("\n", results.Select(r => $"{NameOf(r)}: {(string?)r["content"]}")), calls);
        }

        string said = (string?)messages.LastOrDefault(m => (string?)m["role"] == "user")?["content"] ?? "";
        foreach (var line in said.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("tool:", StringComparison.Ordinal)))
        {
            var m = Regex.Match(line, @"^tool:(\w+)\s*(.*)$");
            if (m.Success) calls.Add((m.Groups[1].Value, m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : "{}"));
        }
        if (calls.Count > 0) return (null, calls);
        if (!json) return (Reply(said), calls);

        // JSON built from the input: a JSON object's string fields each answered, else one reply.
        JObject? input = null;
        try { input = JToken.Parse(said) as JObject; } catch (JsonException) { }
        if (input == null) return (new JObject { ["reply"] = Reply(said) }.ToString(Formatting.None), calls);
        foreach (var p in input.Properties().Where(p => p.Value.Type == JTokenType.String).ToList())
            p.Value = Reply((string)p.Value!);
        return (input.ToString(Formatting.None), calls);
    }

    private static string Reply(string said) => "You said: " + said.Trim();

    /// <summary>Each word with the whitespace before it, so the pieces join back to the text.</summary>
    private static IEnumerable<string> Words(string text) => Regex.Matches(text, @"\s*\S+|\s+$").Select(m => m.Value);

    private static IResult Error(int status, string code, string message) =>
        Graph.Json(new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }, status);
}
