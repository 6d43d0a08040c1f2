namespace Elsatra.Stubs;

public static class SignIn
{
    public static void Map(WebApplication app, Tenant tenant)
    {
    }
}
