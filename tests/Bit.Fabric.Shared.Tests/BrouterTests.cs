/*
 * Renders the Brouter router over this assembly's test pages, which are declared with plain
 * routes, optional culture segments and guid-constrained ids. The Found fragment writes each match
 * as the page name and its sorted route values, and NotFound writes the path. A rendered address
 * can therefore be compared as one string, both at first render and after navigation.
 */
using Bit.Brouter;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Xunit;

namespace Bit.Fabric.Shared.Tests;

// Pages declared as the app's pages are: a plain route and one with an optional culture segment.
[Route("/")]
[Route("{culture:nonfile?}/")]
public class HomeTestPage : ComponentBase
{
}

[Route("/pricing")]
[Route("{culture:nonfile?}/pricing")]
public class PricingTestPage : ComponentBase
{
}

[Route("/projects/add")]
[Route("/projects/{Id:guid}")]
[Route("{culture?}/projects/{Id:guid}")]
public class ProjectTestPage : ComponentBase
{
}

public class BrouterTests : BunitContext
{
    /// <summary>
    /// Route values are sorted by key and joined with commas, so the markup for a given match is
    /// always the same string.
    /// </summary>
    private IRenderedComponent<Brouter.Brouter> RenderRouter() => Render<Brouter.Brouter>(p => p
        .Add(b => b.AppAssembly, typeof(BrouterTests).Assembly)
        .Add(b => b.Found, (RenderFragment<RouteData>)(data => builder =>
        {
            var values = string.Join(",", data.RouteValues.OrderBy(v => v.Key).Select(v => $"{v.Key}={v.Value}"));
            builder.AddContent(0, $"{data.PageType.Name}|{values}");
        }))
        .Add(b => b.NotFound, (RenderFragment<BrouterLocation>)(location => builder => builder.AddContent(0, $"NotFound|{location.Path}"))));

    /// <summary>
    /// The culture template makes /fa-IR match the home page. The guid constraint leaves
    /// /projects/not-a-guid with no page. A file-like segment such as favicon.ico fails the nonfile
    /// constraint.
    /// </summary>
    [Theory]
    [InlineData("/", "HomeTestPage|")]
    [InlineData("/pricing", "PricingTestPage|")]
    [InlineData("/fa-IR/pricing", "PricingTestPage|culture=fa-IR")]
    [InlineData("/fa-IR", "HomeTestPage|culture=fa-IR")]
    [InlineData("/projects/add", "ProjectTestPage|")]
    [InlineData("/projects/3f2504e0-4f89-11d3-9a0c-0305e82c3301", "ProjectTestPage|Id=3f2504e0-4f89-11d3-9a0c-0305e82c3301")]
    [InlineData("/en-US/projects/3f2504e0-4f89-11d3-9a0c-0305e82c3301", "ProjectTestPage|culture=en-US,Id=3f2504e0-4f89-11d3-9a0c-0305e82c3301")]
    [InlineData("/no/such/page", "NotFound|/no/such/page")]
    [InlineData("/projects/not-a-guid", "NotFound|/projects/not-a-guid")]
    [InlineData("/favicon.ico", "NotFound|/favicon.ico")]
    public void Routes_an_address_to_its_page(string address, string expected)
    {
        // Navigating before rendering makes the router read this address as its starting location.
        Services.GetRequiredService<NavigationManager>().NavigateTo(address);

        var router = RenderRouter();

        Assert.Equal(expected, router.Markup);
    }

    [Fact]
    public void A_guid_segment_is_passed_as_a_guid()
    {
        var id = Guid.NewGuid();
        object? value = null;
        Services.GetRequiredService<NavigationManager>().NavigateTo($"/projects/{id}");

        Render<Brouter.Brouter>(p => p
            .Add(b => b.AppAssembly, typeof(BrouterTests).Assembly)
            .Add(b => b.Found, (RenderFragment<RouteData>)(data => builder => value = data.RouteValues["Id"]))
            .Add(b => b.NotFound, (RenderFragment<BrouterLocation>)(_ => _ => { })));

        // The route value arrives as a Guid, not as text, so it equals the generated id.
        Assert.Equal(id, value);
    }

    [Fact]
    public void Follows_navigation()
    {
        var navigation = Services.GetRequiredService<NavigationManager>();
        var router = RenderRouter();

        // The query and fragment take no part in matching.
        navigation.NavigateTo("/fa-IR/pricing?x=1#top");
        // The router re-renders after the location changes, so the assertion is retried until the
        // markup updates.
        router.WaitForAssertion(() => Assert.Equal("PricingTestPage|culture=fa-IR", router.Markup));

        navigation.NavigateTo("/nowhere/at/all");
        router.WaitForAssertion(() => Assert.Equal("NotFound|/nowhere/at/all", router.Markup));
    }
}
