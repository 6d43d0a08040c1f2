/*
 * Wires the AI assistant's HTTP routes to a single ElsatraAIService and a single
 * AiAttachmentStore, both built once from the AzureOpenAI configuration section and shared by
 * every request. The JSON routes read their body through WithBodyAsync, which answers 400 before
 * any handler runs. Chat, confirm and handle stream server-sent events through EventStreamAsync,
 * command streams NDJSON, and the email routes answer with one JSON object. Files are uploaded
 * first and kept as extracted text, and later turns refer to them by id.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

/// <summary>Maps the AI assistant's routes under /api/ai.</summary>
public static class AiEndpoints
{
    public static void Register(WebApplication app, AuthManager authManager, GraphService graphService,
        SharePointRecycleBinService recycleBin, IEnumerable<ISearchProvider> searchProviders, LicenseService licenseService)
    {
        var cfg = app.Configuration.GetSection("AzureOpenAI");
        // Missing required keys become empty strings, while AliasModel, DisplayModel and
        // PlannerCatalogId stay null when absent.
        var options = new AzureOpenAIOptions(cfg["ChatUrl"] ?? string.Empty, cfg["SubscriptionKey"] ?? string.Empty,
            cfg["DeploymentName"] ?? string.Empty, AliasModel: cfg["AliasModel"], DisplayModel: cfg["DisplayModel"],
            PlannerCatalogId: cfg["PlannerCatalogId"]);
        // One service for the app's lifetime: it holds the turns waiting for a confirmation.
        var ai = new ElsatraAIService(options, authManager, graphService, recycleBin, searchProviders, licenseService);
        // Shared by all requests: an upload adds an entry, DELETE removes one, and chat or command
        // turns look entries up by id.
        var attachments = new AiAttachmentStore();

        // ctx.RequestAborted reaches the service, so a client that disconnects cancels the
        // streamed turn.
        app.MapPost("/api/ai/chat", (HttpContext ctx) => WithBodyAsync(ctx, body =>
        {
            var (history, scope, autonomous) = ReadTurn(body);
            return EventStreamAsync(ctx, ai.StreamChatAsync(history, scope, Attached(body, attachments), autonomous, ctx.RequestAborted));
        }));

        // A missing confirmationId becomes an empty string, and a missing approved counts as
        // false, which is a refusal.
        app.MapPost("/api/ai/confirm", (HttpContext ctx) => WithBodyAsync(ctx, body =>
            EventStreamAsync(ctx, ai.ConfirmAsync((string?)body["confirmationId"] ?? string.Empty,
                (bool?)body["approved"] ?? false, ctx.RequestAborted))));

        // Takes the same turn fields as chat, but the attachments come after the autonomous flag
        // in RunCommandAsync's argument order.
        app.MapPost("/api/ai/command", (HttpContext ctx) => WithBodyAsync(ctx, body =>
        {
            var (history, scope, autonomous) = ReadTurn(body);
            // RunCommandAsync yields whole NDJSON lines, newline included.
            return StreamAsync(ctx, ai.RunCommandAsync(history, scope, autonomous, Attached(body, attachments), ctx.RequestAborted),
                "application/x-ndjson", line => line);
        }));

        // Runs a conversation RunCommandAsync handed back (its deferredPayloadJson, parsed).
        app.MapPost("/api/ai/handle", (HttpContext ctx) => WithBodyAsync(ctx, body =>
            body["messages"] is JArray messages
                ? EventStreamAsync(ctx, ai.StreamHandleMessageAsync(messages, (bool?)body["autonomousMode"] ?? false, ctx.RequestAborted))
                : Results.Json(new { error = "messages is required." }, statusCode: 400).ExecuteAsync(ctx)));

        // Missing body or tone is sent as an empty string, and the result comes back whole rather
        // than streamed.
        app.MapPost("/api/ai/email/rewrite", (HttpContext ctx) => WithBodyAsync(ctx, async body =>
        {
            string rewritten = await ai.RewriteEmailBodyAsync((string?)body["body"] ?? string.Empty, (string?)body["tone"] ?? string.Empty);
            await Results.Json(new { body = rewritten }).ExecuteAsync(ctx);
        }));

        app.MapPost("/api/ai/email/revise", (HttpContext ctx) => WithBodyAsync(ctx, async body =>
        {
            var (subject, text) = await ai.ReviseEmailAsync((string?)body["subject"] ?? string.Empty,
                (string?)body["body"] ?? string.Empty, (string?)body["instruction"] ?? string.Empty);
            await Results.Json(new { subject, body = text }).ExecuteAsync(ctx);
        }));

        // One file, its text extracted and held for later chat turns to carry.
        app.MapPost("/api/ai/attachments", async (HttpRequest req) =>
        {
            // Checked before ReadFormAsync, which needs a form content type.
            if (!req.HasFormContentType)
                return Results.Json(new { error = "Send the file as multipart/form-data." }, statusCode: 400);
            var form = await req.ReadFormAsync();
            // Zero files and several files are both rejected.
            if (form.Files.Count != 1)
                return Results.Json(new { error = "Send exactly one file." }, statusCode: 400);
            var file = form.Files[0];
            // The whole file is buffered in memory, because Extract takes a byte array.
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            string text;
            // When extraction fails, nothing is stored and the error text goes back to the client.
            try { text = DocumentText.Extract(file.FileName, ms.ToArray()); }
            catch (Exception ex)
            {
                return Results.Json(new { error = $"Couldn't read the text of {file.FileName}: {ex.Message}" }, statusCode: 400);
            }
            // The returned id is what the client later sends in attachmentIds.
            var att = attachments.Add(file.FileName, file.Length, text);
            return Results.Ok(new { id = att.Id, name = att.Name, sizeBytes = att.SizeBytes });
        });

        // Always answers 204, whatever Remove does with an unknown id.
        app.MapDelete("/api/ai/attachments/{id}", (string id) =>
        {
            attachments.Remove(id);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Each part has its own default: missing history gives an empty list, scope is used only when
    /// it is a JSON object, and autonomousMode falls back to false. A body of {} yields (empty
    /// list, null, false).
    /// </summary>
    private static (List<ChatTurn> History, ScopeContext? Scope, bool Autonomous) ReadTurn(JObject body) => (
        body["history"]?.ToObject<List<ChatTurn>>() ?? new List<ChatTurn>(),
        body["scope"] is JObject scope ? scope.ToObject<ScopeContext>() : null,
        (bool?)body["autonomousMode"] ?? false);

    // Unknown or expired ids are skipped: the turn goes on without them.
    private static List<AiAttachment> Attached(JObject body, AiAttachmentStore store) =>
        (body["attachmentIds"] as JArray ?? new JArray())
            .Select(id => store.Get((string?)id ?? string.Empty)).OfType<AiAttachment>().ToList();

    private static async Task WithBodyAsync(HttpContext ctx, Func<JObject, Task> handle)
    {
        JObject body;
        try
        {
            using var reader = new StreamReader(ctx.Request.Body);
            // An empty or unparsable body throws here, which the catch below turns into a 400.
            body = JObject.Parse(await reader.ReadToEndAsync());
        }
        catch (JsonException)
        {
            // The handler never runs for a body that failed to parse.
            await Results.Json(new { error = "Malformed JSON body." }, statusCode: 400).ExecuteAsync(ctx);
            return;
        }
        await handle(body);
    }

    /// <summary>text/event-stream: each string yielded as one `data: "json string"` event.</summary>
    private static Task EventStreamAsync(HttpContext ctx, IAsyncEnumerable<string> frames) =>
        StreamAsync(ctx, frames, "text/event-stream", f => "data: " + JsonConvert.SerializeObject(f) + "\n\n");

    /// <summary>
    /// Writes each item as it comes. The first is awaited before the headers go out, so a failure
    /// before anything streamed (such as no one being signed in) still gets a status of its own.
    /// </summary>
    private static async Task StreamAsync(HttpContext ctx, IAsyncEnumerable<string> items, string contentType, Func<string, string> format)
    {
        var ct = ctx.RequestAborted;
        await using var e = items.GetAsyncEnumerator(ct);
        bool more;
        // Pulling the first item before any header is written lets an early failure still set its
        // own status code.
        try { more = await e.MoveNextAsync(); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The filter lets exceptions through when the client has already gone. Sign-in
            // failures get their own result, and every other failure becomes a 500 carrying the
            // message.
            await (LocalApiService.IsSignInRequired(ex)
                ? LocalApiService.SignInRequiredResult(ex)
                : Results.Json(new { error = ex.Message }, statusCode: 500)).ExecuteAsync(ctx);
            return;
        }
        // Reached for an empty stream too; in that case the headers go out with an empty body.
        ctx.Response.ContentType = contentType;
        ctx.Response.Headers.CacheControl = "no-cache";
        while (more)
        {
            // Each item is flushed at once so the client sees it as it arrives. Failures from
            // later MoveNextAsync calls are not caught here, because the status has already been
            // sent.
            await ctx.Response.WriteAsync(format(e.Current), ct);
            await ctx.Response.Body.FlushAsync(ct);
            more = await e.MoveNextAsync();
        }
    }
}
