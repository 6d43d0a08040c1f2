namespace Elsatra.Stubs;

public static class Portal
{
    public static void Map(WebApplication app, Tenant tenant)
    {
    }
}
