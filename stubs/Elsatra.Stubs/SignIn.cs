// Plain stand-in for Microsoft's sign-in service (the OAuth 2.0 endpoints MSAL's public client
// calls with instance discovery off): authorize (form_post to the loopback redirect) and token
// (authorization_code and refresh_token grants). Tokens are unsigned JWTs for the tenant's users.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Elsatra.Stubs;

public static class SignIn
{
    private const string GraphResource = "https://graph.microsoft.com";

    private sealed record Grant(string UserId, string ClientId, string RedirectUri, string? Challenge);

    private static readonly Dictionary<string, Grant> Codes = new();
    private static string? _nextLogin;
    private static int _turn;

    public static void Map(WebApplication app, Tenant tenant)
    {
        // Test control: the next authorize signs in this user (once).
        app.MapPost("/_stub/signin/next", async (HttpRequest req) =>
        {
            string? login = (string?)(await Graph.BodyAsync(req))["login"];
            lock (tenant)
            {
                if (login == null || tenant.FindUser(login) == null) return Results.BadRequest(new { error = "unknown user" });
                _nextLogin = login;
            }
            return Results.Ok(new { login });
        });

        // Consents at once: the user is the test control's, else the login_hint's, else the next in turn.
        app.MapGet("/{tenantSegment}/oauth2/v2.0/authorize", (HttpRequest req) =>
        {
            var q = req.Query;
            string redirectUri = q["redirect_uri"].ToString();
            if (q["response_type"] != "code" || redirectUri.Length == 0)
                return Results.BadRequest(new { error = "invalid_request" });
            User user;
            string code = Guid.NewGuid().ToString("N");
            lock (tenant)
            {
                string? hint = _nextLogin ?? (string.IsNullOrEmpty(q["login_hint"]) ? null : q["login_hint"].ToString());
                _nextLogin = null;
                user = (hint != null ? tenant.FindUser(hint) : null) ?? tenant.Users[_turn++ % tenant.Users.Count];
                Codes[code] = new Grant(user.Id, q["client_id"].ToString(), redirectUri,
                    q["code_challenge"].Count > 0 ? q["code_challenge"].ToString() : null);
            }
            var fields = new Dictionary<string, string>
            {
                ["code"] = code, ["state"] = q["state"].ToString(), ["client_info"] = ClientInfo(user),
            };
            string inputs = string.Concat(fields.Select(f =>
                $"<input type=\"hidden\" name=\"{f.Key}\" value=\"{WebUtility.HtmlEncode(f.Value)}\"/>"));
            string html = $"<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"{WebUtility.HtmlEncode(redirectUri)}\">{inputs}</form></body></html>";
            return Results.Content(html, "text/html");
        });

        app.MapPost("/{tenantSegment}/oauth2/v2.0/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string grantType = form["grant_type"].ToString();
            string clientId = form["client_id"].ToString();
            User? user;
            lock (tenant)
            {
                if (grantType == "authorization_code")
                {
                    string code = form["code"].ToString();
                    if (!Codes.Remove(code, out var g) || g.ClientId != clientId || g.RedirectUri != form["redirect_uri"].ToString()
                        || (g.Challenge != null && g.Challenge != Tokens.B64(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))))
                        return Error("invalid_grant", "The authorization code is invalid or was already used.");
                    user = tenant.FindUser(g.UserId);
                }
                else if (grantType == "refresh_token")
                {
                    var rt = Tokens.Read(form["refresh_token"].ToString());
                    user = (string?)rt?["typ"] == "refresh" && (string?)rt["aud"] == clientId ? tenant.FindUser((string)rt["oid"]!) : null;
                    if (user == null) return Error("invalid_grant", "The refresh token is invalid.");
                }
                else
                    return Error("unsupported_grant_type", $"Grant type '{grantType}' is not supported.");
            }
            // The granted scopes are the resource's; sign-in scopes (openid, profile, offline_access) are not.
            string scope = string.Join(' ', form["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => s is not ("openid" or "profile" or "offline_access")));
            return Graph.Json(Issue(tenant, user!, clientId, scope));
        });
    }

    /// <summary>The token answer: any scope is granted; the access token is for the .default scope's resource, else Graph.</summary>
    private static JObject Issue(Tenant tenant, User user, string clientId, string scope)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string iss = $"{tenant.Origin}/{user.TenantId}/v2.0";
        string? dflt = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(s => s.EndsWith("/.default"));
        string resource = dflt != null ? dflt[..^"/.default".Length] : GraphResource;
        JObject Claims(string aud) => new()
        {
            ["aud"] = aud, ["iss"] = iss, ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600, ["tid"] = user.TenantId,
            ["oid"] = user.Id, ["sub"] = user.Id, ["preferred_username"] = user.Mail, ["name"] = user.DisplayName, ["ver"] = "2.0",
        };
        var access = Claims(resource);
        access["scp"] = scope;
        return new JObject
        {
            ["token_type"] = "Bearer",
            ["scope"] = scope,
            ["expires_in"] = 3600,
            ["ext_expires_in"] = 3600,
            ["access_token"] = Tokens.Make(access),
            ["refresh_token"] = Tokens.Make(new JObject { ["typ"] = "refresh", ["aud"] = clientId, ["oid"] = user.Id }),
            ["id_token"] = Tokens.Make(Claims(clientId)),
            ["client_info"] = ClientInfo(user),
        };
    }

    private static string ClientInfo(User user) =>
        Tokens.B64(new JObject { ["uid"] = user.Id, ["utid"] = user.TenantId }.ToString(Newtonsoft.Json.Formatting.None));

    private static IResult Error(string error, string description) =>
        Graph.Json(new JObject { ["error"] = error, ["error_description"] = description }, 400);
}
