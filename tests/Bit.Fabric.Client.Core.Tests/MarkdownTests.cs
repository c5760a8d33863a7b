using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.Fabric.Client.Core.Tests;

public class MarkdownTests
{
    [Fact]
    public async Task ThePagesMarkdownCopiesAreServed()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddSharedProjectServices(builder.Configuration).AddAuthorization();
        await using var app = builder.Build();
        app.UseAppCulture();
        app.MapAppMarkdown();
        await app.StartAsync();

        var response = await app.GetTestClient().GetAsync("/pricing.md");

        Assert.Equal("text/markdown", response.Content.Headers.ContentType?.MediaType);
        var markdown = await response.Content.ReadAsStringAsync();
        Assert.StartsWith("# Pricing", markdown);
        Assert.Contains("http://localhost/new", markdown);
        // The cost page has a markdown copy as well; only its status is checked here.
        Assert.Equal(System.Net.HttpStatusCode.OK, (await app.GetTestClient().GetAsync("/cost.md")).StatusCode);
    }
}
