/*
 * Tests the home page films and the home tour with bUnit. KeyLocalizer makes every text equal its
 * resource key, so the assertions check keys. FilmFactory fills AutoInject fields, so film
 * components can be rendered with the test services. The tests play a film and jump between its
 * scenes, read a feature's films and captions, and walk the first steps of the home tour against
 * faked browser calls.
 */
using System.Reflection;
using Bit.Fabric.Client.Films.Components;
using Bit.Fabric.Shared.Resources;
using Bit.Bonboarding;
using Bit.Fabric.Shared.Infrastructure.Attributes;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Films.Tests;

/// <summary>Answers every key with the key itself.</summary>
internal sealed class KeyLocalizer : IStringLocalizer<AppStrings>
{
    public LocalizedString this[string name] => new(name, name);
    /// <summary>
    /// Arguments are appended after the key with spaces, so a label built from a key and the number
    /// 2 reads as the key, a space, then 2.
    /// </summary>
    public LocalizedString this[string name, params object[] arguments] => new(name, name + " " + string.Join(" ", arguments));
    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
}

/// <summary>Fills the [AutoInject] fields of film components from the services, as the app's injector does.</summary>
internal sealed class FilmFactory(IServiceProvider services) : IComponentFactory
{
    public bool CanCreate(Type componentType) => typeof(FilmComponentBase).IsAssignableFrom(componentType);

    public IComponent Create(Type componentType)
    {
        var component = Activator.CreateInstance(componentType)!;
        // The loop walks from the component type up to ComponentBase. DeclaredOnly with NonPublic
        // is needed because the private fields of a base class are not returned for the derived
        // type. A field whose service is not registered makes GetRequiredService throw.
        for (var type = componentType; type != typeof(ComponentBase); type = type.BaseType!)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => f.IsDefined(typeof(AutoInjectAttribute))))
                field.SetValue(component, services.GetRequiredService(field.FieldType));
        return (IComponent)component;
    }
}

public class FilmTests : BunitContext
{
    public FilmTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IStringLocalizer<AppStrings>, KeyLocalizer>();
        // Adding the factory routes film components through FilmFactory instead of the default
        // activator.
        ComponentFactories.Add(new FilmFactory(Services));
    }

    [Fact]
    public void The_film_plays_its_scenes_in_turn_and_its_dots_jump()
    {
        // The two short scenes pass within well under a second, and the long last one stays up
        // long enough for the dot to be clicked.
        AppHomeFilmScene[] scenes =
        [
            new("first", [new FilmTitle("one")]) { Milliseconds = 200 },
            new("second", [new FilmTitle("two")]) { Milliseconds = 200 },
            new("third", [new FilmTitle("three")]) { Milliseconds = 60_000 }
        ];
        var film = Render<AppHomeFilm>(p => p.Add(f => f.Title, "Film").Add(f => f.Scenes, scenes));

        Assert.Contains("first", film.Markup);
        film.WaitForAssertion(() => Assert.Contains("third", film.Markup), TimeSpan.FromSeconds(5));

        // The dot label is the AppHomeScene key followed by the 1-based scene number, so this dot
        // jumps back to the second scene.
        film.FindAll("[aria-label='AppHomeScene 2']").Single().Click();
        Assert.Contains("second", film.Markup);
    }

    [Fact]
    public void The_films_of_a_feature_come_with_their_captions()
    {
        var films = new AppHomeFilms(new KeyLocalizer());
        Assert.All(films.Of("website"), scene => Assert.NotEmpty(scene.Parts));
        // Because keys are echoed, the expected text pins down exactly which resource keys make up
        // the website captions.
        Assert.Equal("AppHomeSearchEnginesReadEveryPageOfYour AppHomeAndItOpensAtOnceEvenOnASlowPhone", films.CaptionsOf("website"));
    }

    [Fact]
    public void The_home_tour_opens_on_its_guide_card_and_reports_its_film_step()
    {
        Services.AddBitBonboardingServices();
        // The tour's JavaScript module is faked: initialize reports an Unknown browser
        // environment, and every activateStep call finds a visible target, so each step can show
        // its guide card.
        var browser = JSInterop.SetupModule("./_content/Bit.Bonboarding/bit-bonboarding.js");
        browser.Mode = JSRuntimeMode.Loose;
        browser.Setup<BonboardingBrowserEnvironment>("initialize", _ => true).SetResult(BonboardingBrowserEnvironment.Unknown);
        browser.Setup<BonboardingStepGeometry>("activateStep", _ => true).SetResult(new()
        {
            Found = true, TargetVisible = true, Target = new(0, 0, 100, 40), Viewport = new(0, 0, 1000, 800), Popover = new(300, 120)
        });
        // Records each value passed to OnFilmStepChanged, in order.
        List<bool> onFilm = [];
        var tour = Render<AppHomeOnboarding>(p => p.Add(o => o.HomeUrl, "/").Add(o => o.GetStartedUrl, "/new")
            .Add(o => o.OnFilmStepChanged, (bool on) => onFilm.Add(on)));

        tour.WaitForAssertion(() => Assert.Contains("AppHomeSeeWhatSInItForYou", tour.Find(".guide-card").TextContent));
        tour.Find(".guide-next").Click();
        // Moving to the next step enters the film step and reports true; going back leaves it and
        // reports false.
        tour.WaitForAssertion(() => Assert.Equal([true], onFilm));
        tour.Find(".guide-previous").Click();
        tour.WaitForAssertion(() => Assert.Equal([true, false], onFilm));
    }
}
