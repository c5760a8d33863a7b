/*
 * Checks that the web host answers both the root and a culture-prefixed page address successfully
 * with HTML that loads the Blazor web script.
 */
using Microsoft.AspNetCore.Mvc.Testing;

namespace Bit.Fabric.Web.Tests;

public class StartTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    [Theory]
    [InlineData("/")]
    [InlineData("/fa-IR/pricing")]
    public async Task EveryAppUrlIsAnsweredWithTheAppRoot(string url)
    {
        var response = await factory.CreateClient().GetAsync(url);

        response.EnsureSuccessStatusCode();
        var html = await response.Content.ReadAsStringAsync();
        Assert.Contains("_framework/blazor.web.js", html);
    }
}
