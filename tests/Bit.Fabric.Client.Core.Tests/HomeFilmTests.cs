using System.Reflection;
using Bit.Fabric.Client.Core.Components;
using Bit.Fabric.Client.Core.Components.Pages.Home;
using Bit.Fabric.Client.Core.Infrastructure;
using Bit.Fabric.Client.Films.Components;
using Bit.Fabric.Shared.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Tests;

public class HomeFilmTests : BunitContext
{
    /// <summary>Fills the films' [AutoInject] members, as the app's activator does.</summary>
    private sealed class AutoInjectFactory(IServiceProvider services) : IComponentFactory
    {
        public bool CanCreate(Type componentType) => typeof(FilmComponentBase).IsAssignableFrom(componentType);
        public IComponent Create(Type componentType) => AutoInjector.Inject((IComponent)Activator.CreateInstance(componentType)!, services);
    }

    [Fact]
    public void TheDialogPlaysAFeaturesFilmWithTheSignInMarks()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLocalization();
        ComponentFactories.Add(new AutoInjectFactory(Services));

        // The parameters the home page's film dialog hands to the film it loads by name.
        var dialog = new AppHomeFilmDialog();
        typeof(AppComponentBase).GetProperty("Localizer", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(dialog, Services.GetRequiredService<IStringLocalizer<AppStrings>>());
        var parameters = (Dictionary<string, object?>)typeof(AppHomeFilmDialog).GetMethod("FilmParameters", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(dialog, [new AppHomeFeature("social", "Contact", "Social sign-in", "")])!;

        var film = Render<DynamicComponent>(p => p.Add(d => d.Type, typeof(AppHomeFilm)).Add(d => d.Parameters, parameters));
        film.FindAll(".ah-dots button")[^1].Click();

        film.WaitForAssertion(() => Assert.Equal(["G", "A", "G", "T", "F"], film.FindAll(".app-signin-brand").Select(mark => mark.TextContent)));
    }
}
