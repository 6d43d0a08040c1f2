namespace Elsatra.Stubs;

public static class AiGateway
{
    public static void Map(WebApplication app, Tenant tenant)
    {
    }
}
