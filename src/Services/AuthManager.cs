using Microsoft.Identity.Client;

namespace Elsatra.Services;

/// <summary>
/// Signs in one or more Microsoft 365 accounts through MSAL's public client and hands out their
/// access tokens for Microsoft Graph and SharePoint.
/// </summary>
public class AuthManager
{
    // Delegated Graph permissions the explorer, search, people, calendar and Teams calls need.
    private static readonly string[] GraphScopes =
    [
        "User.Read", "User.ReadBasic.All", "Files.ReadWrite.All", "Sites.ReadWrite.All", "People.Read",
        "Calendars.ReadWrite", "Team.ReadBasic.All", "Channel.ReadBasic.All", "ChannelMessage.Send",
    ];

    // The token cache and the active account's id live in the data directory, so a restart
    // still knows who was signed in.
    private static readonly string CachePath = Path.Combine(ResourceManager.DataDirectory, "msal-cache.bin");
    private static readonly string ActivePath = Path.Combine(ResourceManager.DataDirectory, "active-account.txt");
    private static readonly object CacheGate = new();

    private readonly IPublicClientApplication _app;
    private IAccount? _active;

    public AuthManager(string clientId, string authority)
    {
        ClientId = clientId;
        _app = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority(authority)
            .WithInstanceDiscovery(false)
            .WithRedirectUri("http://localhost")
            .Build();
        _app.UserTokenCache.SetBeforeAccess(args =>
        {
            lock (CacheGate)
                if (File.Exists(CachePath))
                    args.TokenCache.DeserializeMsalV3(File.ReadAllBytes(CachePath));
        });
        _app.UserTokenCache.SetAfterAccess(args =>
        {
            if (!args.HasStateChanged) return;
            lock (CacheGate)
            {
                ResourceManager.EnsureDataDirectory();
                File.WriteAllBytes(CachePath, args.TokenCache.SerializeMsalV3());
            }
        });
    }

    public string ClientId { get; }
    public bool IsSignedIn => _active != null;
    public string UserEmail => _active?.Username ?? string.Empty;

    /// <summary>A file-name-safe key of the active account (its home account id), or empty.</summary>
    public string AccountKey => _active?.HomeAccountId.Identifier ?? string.Empty;
    public string? ActiveAccountId => _active?.HomeAccountId.Identifier;

    /// <summary>Restores the account that was active before a restart (or any cached one).</summary>
    public async Task<bool> HasCachedAccountAsync()
    {
        var accounts = (await _app.GetAccountsAsync()).ToList();
        string? saved = File.Exists(ActivePath) ? File.ReadAllText(ActivePath).Trim() : null;
        var account = accounts.FirstOrDefault(a => a.HomeAccountId.Identifier == saved) ?? accounts.FirstOrDefault();
        SetActive(account);
        return account != null;
    }

    public async Task<string> GetAccessTokenAsync()
    {
        var account = _active ?? throw new InvalidOperationException("Not signed in.");
        return (await _app.AcquireTokenSilent(GraphScopes, account).ExecuteAsync()).AccessToken;
    }

    public async Task<string> GetAccessTokenForAccountAsync(string accountId)
    {
        var account = await FindAccountAsync(accountId)
            ?? throw new InvalidOperationException($"Account '{accountId}' is not signed in.");
        return (await _app.AcquireTokenSilent(GraphScopes, account).ExecuteAsync()).AccessToken;
    }

    /// <summary>A token for SharePoint REST on the given host (e.g. https://contoso.sharepoint.com).</summary>
    public async Task<string> GetSharePointTokenAsync(string host)
    {
        var account = _active ?? throw new InvalidOperationException("Not signed in.");
        string[] scopes = [host.TrimEnd('/') + "/.default"];
        return (await _app.AcquireTokenSilent(scopes, account).ExecuteAsync()).AccessToken;
    }

    /// <summary>
    /// Keeps the active (or a cached) account when its token can be had silently; otherwise, when
    /// interactive, signs in through the system browser and makes that account active.
    /// </summary>
    public async Task SignInAsync(bool interactive)
    {
        if (_active != null || await HasCachedAccountAsync())
        {
            try
            {
                await _app.AcquireTokenSilent(GraphScopes, _active).ExecuteAsync();
                return;
            }
            catch (MsalUiRequiredException) when (interactive)
            {
            }
        }
        else if (!interactive)
        {
            throw new InvalidOperationException("Not signed in.");
        }
        await InteractiveAsync(_active);
    }

    /// <summary>Signs in one more account (the user picks it); the new one becomes active.</summary>
    public Task AddAccountAsync() => InteractiveAsync(null);

    /// <summary>Removes the active account; another remaining account, if any, becomes active.</summary>
    public async Task SignOutActiveAsync()
    {
        if (_active != null)
            await _app.RemoveAsync(_active);
        SetActive((await _app.GetAccountsAsync()).FirstOrDefault());
    }

    public async Task<List<AccountInfo>> ListAccountsAsync()
    {
        var list = new List<AccountInfo>();
        foreach (var a in await _app.GetAccountsAsync())
        {
            string id = a.HomeAccountId.Identifier;
            // The display name comes from the id token's "name" claim.
            string? name = a.GetTenantProfiles()?.Select(p => p.ClaimsPrincipal?.FindFirst("name")?.Value)
                .FirstOrDefault(n => !string.IsNullOrEmpty(n));
            string? tenantName = a.Username?.Contains('@') == true ? a.Username[(a.Username.IndexOf('@') + 1)..] : null;
            list.Add(new AccountInfo(id, a.Username, name ?? a.Username, null, tenantName, id == ActiveAccountId));
        }
        return list;
    }

    /// <summary>Makes a signed-in account active; false when no such account is known.</summary>
    public async Task<bool> SwitchAccountAsync(string accountId)
    {
        var account = await FindAccountAsync(accountId);
        if (account == null) return false;
        try
        {
            await _app.AcquireTokenSilent(GraphScopes, account).ExecuteAsync();
            SetActive(account);
        }
        catch (MsalUiRequiredException)
        {
            await InteractiveAsync(account);
        }
        return true;
    }

    private async Task InteractiveAsync(IAccount? account)
    {
        var builder = _app.AcquireTokenInteractive(GraphScopes).WithUseEmbeddedWebView(false);
        builder = account != null ? builder.WithAccount(account) : builder.WithPrompt(Prompt.SelectAccount);
        var result = await builder.ExecuteAsync();
        SetActive(result.Account);
    }

    private async Task<IAccount?> FindAccountAsync(string accountId) =>
        (await _app.GetAccountsAsync()).FirstOrDefault(a => a.HomeAccountId.Identifier == accountId);

    /// <summary>Records the active account (for restarts) and the telemetry identity.</summary>
    private void SetActive(IAccount? account)
    {
        _active = account;
        ResourceManager.EnsureDataDirectory();
        if (account == null)
        {
            File.Delete(ActivePath);
            SettingsManager.ClearUserIdentity();
            return;
        }
        File.WriteAllText(ActivePath, account.HomeAccountId.Identifier);
        SettingsManager.SetUserIdentity(account.HomeAccountId.TenantId, account.HomeAccountId.ObjectId, account.Username);
    }
}
