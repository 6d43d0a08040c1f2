namespace Elsatra.Stubs;

public static class SharePoint
{
    public static void Map(WebApplication app, Tenant tenant)
    {
    }
}
