/*
 * Registers the loader and then AddBitBevToolsBelemetry twice, and checks that the second call
 * adds nothing. The session's registry must hold a single panel with id belemetry. There must be a
 * single diagnostic component filter, which excludes the tools' own panel type and keeps an app
 * component.
 */
using Bit.Belemetry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Bit.BevTools.Tests;

/// <summary>AddBitBevToolsBelemetry as 015 calls it after the loader: the Support tab and the filter join the startup registration.</summary>
public class BelemetryTests
{
    [Fact]
    public void Belemetry_adds_its_tab_and_keeps_BevTools_out_of_diagnostics()
    {
        var services = TestHost.Services(Environments.Development);
        services.AddBitBevToolsLoaderServices(o => o.ShowBadge = false);
        services.AddBitBevToolsBelemetry();
        // The repeated call must not add a second tab or filter, as the Single assertions below
        // require.
        services.AddBitBevToolsBelemetry();
        var provider = services.BuildServiceProvider();
        var session = provider.CreateScope().ServiceProvider.GetRequiredService<BevToolsSession>();

        var tab = Assert.Single(session.Registry.Panels);
        Assert.Equal("belemetry", tab.Id);
        var filter = Assert.Single(provider.GetServices<IBelemetryDiagnosticComponentFilter>());
        Assert.True(filter.IsExcluded(typeof(BevToolsPanel).FullName!));
        Assert.False(filter.IsExcluded("Shop.Pages.Cart"));
    }
}
