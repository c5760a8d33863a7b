/*
 * Builds the string localizer from the shared project's services and checks it against the resx.
 * Every public static field of AppStrings and AppResources must name a key that is found.
 * Arguments are formatted into the text, and an unknown key is reported as not found.
 */
using System.Globalization;
using System.Reflection;
using Bit.Fabric.Shared.Resources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Xunit;

namespace Bit.Fabric.Shared.Tests;

public class AppStringsTests
{
    private static IStringLocalizer<AppStrings> CreateLocalizer()
    {
        // The culture is fixed so lookups and formatting do not depend on the machine running the
        // tests.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        // An empty configuration is enough for the shared services to register the localizer.
        var services = new ServiceCollection().AddLogging().AddSharedProjectServices(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        return services.BuildServiceProvider().GetRequiredService<IStringLocalizer<AppStrings>>();
    }

    [Fact]
    public void Every_key_constant_reads_from_the_resx()
    {
        var localizer = CreateLocalizer();

        var keys = typeof(AppStrings).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Concat(typeof(AppResources).GetFields(BindingFlags.Public | BindingFlags.Static))
            .Select(f => (string)f.GetValue(null)!)
            .ToArray();

        Assert.NotEmpty(keys);
        Assert.DoesNotContain(keys, key => localizer[key].ResourceNotFound);
    }

    [Fact]
    public void A_key_with_arguments_formats_them()
    {
        var localizer = CreateLocalizer();

        // This key is the English text itself, so the placeholder is filled straight into it.
        Assert.Equal("A free license for Till", localizer["A free license for {0}", "Till"].Value);
        // Only the formatted number is checked, so the wording around it can change freely.
        Assert.Contains("42", localizer[nameof(AppStrings.AppHomeMs), 42].Value);
        Assert.True(localizer["NoSuchKeyAnywhere"].ResourceNotFound);
    }
}
