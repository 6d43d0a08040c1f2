using Microsoft.AspNetCore.Builder;

namespace Elsatra.Services;

/// <summary>Maps the AI assistant's routes under /api/ai.</summary>
public static class AiEndpoints
{
    public static void Register(WebApplication app, AuthManager authManager, GraphService graphService,
        SharePointRecycleBinService recycleBin, IEnumerable<ISearchProvider> searchProviders, LicenseService licenseService)
    {
    }
}
