/*
 * Exercises sign-in, adding and switching accounts, logout, restart persistence, shutdown
 * telemetry and licence status through the host's auth routes. A test first tells the sign-in
 * endpoint which login to hand out next, then calls login or accounts/add. SignOutEveryoneAsync
 * calls logout until the account list is empty, because each call removes only the active account.
 * All tests share one host, so each one sets up the sign-in state it needs at the start.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elsatra.Tests;

[Collection("Elsatra")]
public class AuthTests(ElsatraHost host)
{
    private async Task<JArray> AccountsAsync() => (JArray)await host.GetJsonAsync("/api/auth/accounts");

    private async Task SignOutEveryoneAsync()
    {
        while ((await AccountsAsync()).Count > 0)
            Assert.Equal(200, (await host.SendJsonAsync(HttpMethod.Post, "/api/auth/logout")).Status);
    }

    [Fact]
    public async Task LoginSignsInTheUserTheSignInServiceNames()
    {
        await SignOutEveryoneAsync();
        Assert.False((bool)(await host.GetJsonAsync("/api/auth/status"))["signedIn"]!);

        // The login to hand out is set first; the login call then signs in that user.
        await host.StubAsync(HttpMethod.Post, "/_stub/signin/next", new { login = ElsatraHost.Adele });
        var (status, body) = await host.SendJsonAsync(HttpMethod.Post, "/api/auth/login");
        Assert.Equal(200, status);
        Assert.Equal(ElsatraHost.Adele, (string?)body["email"]);

        var state = await host.GetJsonAsync("/api/auth/status");
        Assert.True((bool)state["signedIn"]!);
        var only = Assert.Single(await AccountsAsync());
        Assert.Equal("Adele Vance", (string?)only["name"]);
        Assert.True((bool)only["active"]!);
    }

    [Fact]
    public async Task AddedAccountOfAnotherTenantBecomesActiveAndSwitchGoesBack()
    {
        await host.SignInAsAsync(ElsatraHost.Adele);
        await host.StubAsync(HttpMethod.Post, "/_stub/signin/next", new { login = ElsatraHost.Pat });
        var (status, body) = await host.SendJsonAsync(HttpMethod.Post, "/api/auth/accounts/add");
        Assert.Equal(200, status);
        Assert.Equal(ElsatraHost.Pat, (string?)body["email"]);
        var accounts = (JArray)body["accounts"]!;
        var adele = accounts.Single(a => (string?)a["email"] == ElsatraHost.Adele);
        var pat = accounts.Single(a => (string?)a["email"] == ElsatraHost.Pat);
        Assert.True((bool)pat["active"]!);
        Assert.False((bool)adele["active"]!);
        // The added account belongs to a different tenant from the first one.
        Assert.NotEqual((string?)adele["tenantName"], (string?)pat["tenantName"]);

        (status, body) = await host.SendJsonAsync(HttpMethod.Post, "/api/auth/switch", new { accountId = (string)adele["id"]! });
        Assert.Equal(200, status);
        Assert.Equal(ElsatraHost.Adele, (string?)body["email"]);
        // After the switch, exactly one account is active.
        Assert.Single((JArray)body["accounts"]!, a => (bool)a["active"]!);

        (status, _) = await host.SendJsonAsync(HttpMethod.Post, "/api/auth/switch", new { accountId = "no-such-account" });
        Assert.Equal(404, status);
        Assert.Equal(ElsatraHost.Adele, (string?)(await host.GetJsonAsync("/api/auth/status"))["email"]);
    }

    [Fact]
    public async Task LogoutHandsOverToARemainingAccountThenSignsOut()
    {
        await host.SignInAsAsync(ElsatraHost.Adele);
        await host.SignInAsAsync(ElsatraHost.Pat);
        // Logout removes only the active account, the last one signed in, and hands over to one
        // that remains.
        var (status, body) = await host.SendJsonAsync(HttpMethod.Post, "/api/auth/logout");
        Assert.Equal(200, status);
        Assert.True((bool)body["signedIn"]!);
        Assert.NotEqual(ElsatraHost.Pat, (string?)body["email"]);
        var accounts = await AccountsAsync();
        Assert.DoesNotContain(accounts, a => (string?)a["email"] == ElsatraHost.Pat);
        Assert.Equal((string?)body["email"], (string?)accounts.Single(a => (bool)a["active"]!)["email"]);

        await SignOutEveryoneAsync();
        var state = await host.GetJsonAsync("/api/auth/status");
        Assert.False((bool)state["signedIn"]!);
        Assert.Equal("", (string?)state["email"]);
        Assert.False((bool)(await host.GetJsonAsync("/api/license/status"))["licensed"]!);
    }

    [Fact]
    public async Task RestartKeepsTheActiveAccount()
    {
        await host.SignInAsAsync(ElsatraHost.Adele);
        await host.SignInAsAsync(ElsatraHost.Pat);
        // Stopping and starting the host must keep both the account list and which account was
        // active.
        await host.StopAsync();
        await host.StartAsync();

        var state = await host.GetJsonAsync("/api/auth/status");
        Assert.True((bool)state["signedIn"]!);
        Assert.Equal(ElsatraHost.Pat, (string?)state["email"]);
        Assert.Contains(await AccountsAsync(), a => (string?)a["email"] == ElsatraHost.Adele);
    }

    [Fact]
    public async Task StoppingTheProgramTellsThePortalWhoWasSignedIn()
    {
        await host.SignInAsAsync(ElsatraHost.Adele);
        await host.StopProgramAsync();
        // The log is read between the stop and the next start, so it holds what the program sent
        // while shutting down.
        string stubLog = File.ReadAllText(Path.Combine(host.RunDir, "stubs.log"));
        await host.StartAsync();

        Assert.Contains($"telemetry AppShutdown from {ElsatraHost.Adele}", stubLog);
    }

    [Fact]
    public async Task LicenceServerRefusalMeansUnlicensed()
    {
        await host.SignInAsAsync(ElsatraHost.Adele);
        // The licence server refuses this user, so the status reports unlicensed with no features
        // while still returning the user's object id.
        var license = await host.GetJsonAsync("/api/license/status");
        Assert.False((bool)license["licensed"]!);
        Assert.Empty((JArray)license["features"]!);
        Assert.Equal("a11ce000-0000-4000-8000-000000000001", (string?)license["userOid"]);
    }
}
