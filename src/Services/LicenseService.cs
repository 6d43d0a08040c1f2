using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

/// <summary>Asks the licence server whether the signed-in user holds a seat.</summary>
public class LicenseService
{
    private const string DefaultPortalBaseUrl = "https://portal.vendor.example";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly AuthManager _auth;
    private readonly IConfiguration _config;

    public LicenseService(AuthManager auth, IConfiguration config)
    {
        _auth = auth;
        _config = config;
    }

    public async Task<LicenseStatus> GetStatusAsync() => (await AskAsync()).Status;

    /// <summary>The entitlement token of a licensed answer; null whenever the user is not licensed.</summary>
    public async Task<string?> GetEntitlementTokenAsync() => (await AskAsync()).Token;

    /// <summary>
    /// Asks the licence server with the user's Graph token, every time. Only an answer that says
    /// licensed counts; refused, unreachable, malformed or signed out all mean unlicensed.
    /// </summary>
    private async Task<(LicenseStatus Status, string? Token)> AskAsync()
    {
        var identity = SettingsManager.GetUserIdentity();
        LicenseStatus Unlicensed(string seatStatus) =>
            new(false, seatStatus, "none", [], null, false, identity?.Item1, identity?.Item2);

        string token;
        try { token = await _auth.GetAccessTokenAsync(); }
        catch (Exception) { return (Unlicensed("signed_out"), null); }

        string baseUrl = (_config["PortalApi:BaseUrl"] is { Length: > 0 } b ? b : DefaultPortalBaseUrl).TrimEnd('/');
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/license/status");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return (Unlicensed("refused"), null);
            var j = JObject.Parse(await resp.Content.ReadAsStringAsync());
            if (j["licensed"]?.Type != JTokenType.Boolean || !(bool)j["licensed"]!)
                return (Unlicensed((string?)j["seatStatus"] ?? "refused"), null);
            var status = new LicenseStatus(true,
                (string?)j["seatStatus"] ?? "active",
                (string?)j["tier"] ?? string.Empty,
                j["features"]?.Select(f => (string)f!).ToArray() ?? [],
                (DateTimeOffset?)j["expiresUtc"],
                (bool?)j["grace"] ?? false,
                (string?)j["tenantId"] ?? identity?.Item1,
                (string?)j["userOid"] ?? identity?.Item2);
            return (status, (string?)j["entitlementToken"]);
        }
        catch (Exception)
        {
            // Unreachable, timed out or not the expected JSON.
            return (Unlicensed("unavailable"), null);
        }
    }
}
