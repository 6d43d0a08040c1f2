/*
 * Runs the admin-consent flow end to end: starting it redirects to the tenant's adminconsent page
 * with a state, and the callback accepts that state once, then treats its reuse like a forged
 * state, as consent not completed.
 */
using Xunit;

namespace Elsatra.Tests;

[Collection("Elsatra")]
public class AdminConsentTests(ElsatraHost host)
{
    [Fact]
    public async Task StateFromAdminConsentShowsSuccessOnceAndUnknownStateFails()
    {
        // Redirects are not followed, so the Location header and the state inside it can be read.
        var noRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = host.Http.BaseAddress };
        var start = await noRedirect.GetAsync("/api/auth/admin-consent?tenant=contoso.example");
        Assert.Equal(System.Net.HttpStatusCode.Redirect, start.StatusCode);
        var location = start.Headers.Location!.ToString();
        Assert.Contains("/contoso.example/adminconsent", location);
        string state = System.Web.HttpUtility.ParseQueryString(new Uri(location).Query)["state"]!;

        string callback = $"/api/auth/admin-consent/callback?admin_consent=True&tenant=t1&state={state}";
        Assert.Contains("Your organization is connected", await host.Http.GetStringAsync(callback));
        Assert.Contains("Consent was not completed", await host.Http.GetStringAsync(callback));
        Assert.Contains("Consent was not completed",
            await host.Http.GetStringAsync("/api/auth/admin-consent/callback?admin_consent=True&state=forged"));
    }
}
