using Microsoft.Extensions.Configuration;

namespace Elsatra.Services;

/// <summary>Asks the licence server whether the signed-in user holds a seat.</summary>
public class LicenseService
{
    private readonly AuthManager _auth;
    private readonly IConfiguration _config;

    public LicenseService(AuthManager auth, IConfiguration config)
    {
        _auth = auth;
        _config = config;
    }

    public Task<LicenseStatus> GetStatusAsync() => throw new NotImplementedException();
    public Task<string> GetEntitlementTokenAsync() => throw new NotImplementedException();
}
