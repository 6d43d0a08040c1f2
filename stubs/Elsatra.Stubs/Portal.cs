// Stand-in for the vendor portal, at the server's root (PortalApi:BaseUrl; TelemetryService's
// endpoint path drops a base URL's own path): its licence server always refuses, and its
// telemetry endpoint accepts events and logs them.
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Elsatra.Stubs;

public static class Portal
{
    public static void Map(WebApplication app, Tenant tenant)
    {
        app.MapGet("/api/license/status", (HttpRequest req) =>
        {
            User? user;
            lock (tenant) user = tenant.UserFromRequest(req);
            string reason = user == null ? "No user named by the token." : $"No seat is assigned to {user.Mail}.";
            return Graph.Json(new JObject { ["licensed"] = false, ["reason"] = reason }, 403);
        });

        app.MapPost("/api/telemetry/log-event", async (HttpRequest req) =>
        {
            var body = await Graph.BodyAsync(req);
            foreach (var e in body["events"] ?? new JArray())
                app.Logger.LogWarning("telemetry {Type} from {Email}: {Message}", (string?)e["type"], (string?)body["email"], (string?)e["message"]);
            return Results.Ok(new { accepted = (body["events"] as JArray)?.Count ?? 0 });
        });
    }
}
