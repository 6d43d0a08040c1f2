using Microsoft.Identity.Client;

namespace Elsatra.Services;

/// <summary>
/// Signs in one or more Microsoft 365 accounts through MSAL's public client and hands out their
/// access tokens for Microsoft Graph and SharePoint.
/// </summary>
public class AuthManager
{
    public AuthManager(string clientId, string authority)
    {
        ClientId = clientId;
        Authority = authority;
    }

    public string ClientId { get; }
    public string Authority { get; }
    public bool IsSignedIn => false;
    public string UserEmail => string.Empty;
    public string AccountKey => string.Empty;
    public string ActiveAccountId => null;

    public Task<bool> HasCachedAccountAsync() => throw new NotImplementedException();
    public Task<string> GetAccessTokenAsync() => throw new NotImplementedException();
    public Task<string> GetAccessTokenForAccountAsync(string accountId) => throw new NotImplementedException();
    public Task<string> GetSharePointTokenAsync(string host) => throw new NotImplementedException();
    public Task SignInAsync(bool interactive) => throw new NotImplementedException();
    public Task SignOutActiveAsync() => throw new NotImplementedException();
    public Task<List<AccountInfo>> ListAccountsAsync() => throw new NotImplementedException();
    public Task AddAccountAsync() => throw new NotImplementedException();
    public Task<bool> SwitchAccountAsync(string accountId) => throw new NotImplementedException();
}
