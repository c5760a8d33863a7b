using System.Reflection;
using Bit.Fabric.Client.Films.Components;
using Bit.Fabric.Shared.Resources;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Films.Tests;

/// <summary>Answers every key with the key itself.</summary>
internal sealed class KeyLocalizer : IStringLocalizer<AppStrings>
{
    public LocalizedString this[string name] => new(name, name);
    public LocalizedString this[string name, params object[] arguments] => new(name, name + " " + string.Join(" ", arguments));
    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
}

/// <summary>Fills the [AutoInject] localizer of film components, as the app's injector does.</summary>
internal sealed class FilmFactory : IComponentFactory
{
    public bool CanCreate(Type componentType) => typeof(FilmComponentBase).IsAssignableFrom(componentType);

    public IComponent Create(Type componentType)
    {
        var component = (FilmComponentBase)Activator.CreateInstance(componentType)!;
        typeof(FilmComponentBase).GetField("Localizer", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(component, new KeyLocalizer());
        return component;
    }
}

public class FilmTests : BunitContext
{
    public FilmTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        ComponentFactories.Add(new FilmFactory());
    }

    [Fact]
    public void The_film_plays_its_scenes_in_turn_and_its_dots_jump()
    {
        AppHomeFilmScene[] scenes =
        [
            new("first", [new FilmTitle("one")]) { Milliseconds = 200 },
            new("second", [new FilmTitle("two")]) { Milliseconds = 200 },
            new("third", [new FilmTitle("three")]) { Milliseconds = 60_000 }
        ];
        var film = Render<AppHomeFilm>(p => p.Add(f => f.Title, "Film").Add(f => f.Scenes, scenes));

        Assert.Contains("first", film.Markup);
        film.WaitForAssertion(() => Assert.Contains("third", film.Markup), TimeSpan.FromSeconds(5));

        film.FindAll("[aria-label='AppHomeScene 2']").Single().Click();
        Assert.Contains("second", film.Markup);
    }

    [Fact]
    public void The_films_of_a_feature_come_with_their_captions()
    {
        var films = new AppHomeFilms(new KeyLocalizer());
        Assert.All(films.Of("website"), scene => Assert.NotEmpty(scene.Parts));
        Assert.Equal("AppHomeSearchEnginesReadEveryPageOfYour AppHomeAndItOpensAtOnceEvenOnASlowPhone", films.CaptionsOf("website"));
    }
}
