// Replacement for SharePoint REST (the endpoints Elsatra calls only): effective permissions
// (SharePointPermissions.cs) and the recycle bin (SharePointRecycle.cs), over the same in-memory tenant.
namespace Elsatra.Stubs;

public static partial class SharePoint
{
    public static void Map(WebApplication app, Tenant tenant)
    {
        MapPermissions(app, tenant);
        MapRecycleBin(app, tenant);
    }

    static partial void MapPermissions(WebApplication app, Tenant tenant);
    static partial void MapRecycleBin(WebApplication app, Tenant tenant);
}
