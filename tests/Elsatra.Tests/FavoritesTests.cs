/*
 * Checks that /api/favorites keeps a separate list for each signed-in account, and that a body
 * which is not a JSON array gets 400 and leaves the stored list as it was.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elsatra.Tests;

[Collection("Elsatra")]
public class FavoritesTests(ElsatraHost host)
{
    [Fact]
    public async Task FavoritesRoundTripPerAccount()
    {
        await host.SignInAsAsync(ElsatraHost.Adele);
        // The random name keeps this list from matching anything either account stored before, so
        // the inequality after switching accounts means something.
        var favorites = new JArray(new JObject { ["id"] = "onedrive", ["name"] = "fav-" + Guid.NewGuid().ToString("N")[..8] });
        // Passed as a string, so SendJsonAsync sends the JSON text unchanged.
        Assert.Equal(200, (await host.SendJsonAsync(HttpMethod.Put, "/api/favorites", favorites.ToString())).Status);
        Assert.True(JToken.DeepEquals(favorites, await host.GetJsonAsync("/api/favorites")));

        await host.SignInAsAsync(ElsatraHost.Pat);
        Assert.False(JToken.DeepEquals(favorites, await host.GetJsonAsync("/api/favorites")));
        await host.SignInAsAsync(ElsatraHost.Adele);
        Assert.True(JToken.DeepEquals(favorites, await host.GetJsonAsync("/api/favorites")));
    }

    [Fact]
    public async Task BodyThatIsNotAnArrayIsRefusedAndKeepsTheList()
    {
        await host.SignInAsAsync(ElsatraHost.Adele);
        var before = await host.GetJsonAsync("/api/favorites");
        // A single JSON object, not an array.
        Assert.Equal(400, (await host.SendJsonAsync(HttpMethod.Put, "/api/favorites", "{\"id\":\"onedrive\"}")).Status);
        Assert.True(JToken.DeepEquals(before, await host.GetJsonAsync("/api/favorites")));
    }
}
