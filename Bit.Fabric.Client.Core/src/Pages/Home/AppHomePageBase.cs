using System.Text.RegularExpressions;
using Bit.Butil;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Services;
using Microsoft.Extensions.DependencyInjection;
using Bit.Fabric.Shared.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

/// <summary>
/// The home page's interaction model, shared by the markup that derives from it.
/// </summary>
public abstract partial class AppHomePageBase : AppPageBase
{
    [AutoInject]
    protected LazyAssemblyLoader lazyAssemblyLoader = default!;

    /// <summary>
    /// Empty pieces are dropped because the split leaves a trailing empty string when the headline
    /// ends in punctuation, e.g. "Build. Own." gives "Build.", "Own.".
    /// </summary>
    protected string[] HeroTitleSentences => SentenceEnd().Split(Localizer["AppHomeBuildWithAIOwnEverything"]).Where(sentence => sentence.Length > 0).ToArray();

    /// <summary>
    /// Splits after sentence-ending punctuation — Latin, CJK, and Devanagari terminators.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?。！？।])\s*")]
    private static partial Regex SentenceEnd();

    protected const string FilmsAssembly = "Bit.Fabric.Client.Films.wasm", FilmTypeName = "Bit.Fabric.Client.Films.Components.AppHomeFilm, Bit.Fabric.Client.Films";

    protected AppHomeFeature? playing;

    /// <summary>
    /// Resolved by name once the lazily loaded films assembly is in.
    /// </summary>
    protected Type? filmType;

    /// <summary>
    /// Whether the open film is the onboarding one.
    /// </summary>
    protected bool isOnboardingFilm;

    protected static string GetStartedUrl => CultureInfoManager.GetCurrentCultureUrl("/new");
    protected static string FeaturesUrl => CultureInfoManager.GetCurrentCultureUrl("/features");
    protected static string PricingUrl => CultureInfoManager.GetCurrentCultureUrl("/pricing");

    protected static string ForUrl => CultureInfoManager.GetCurrentCultureUrl("/for");

    protected static string TrustUrl => CultureInfoManager.GetCurrentCultureUrl("/trust");

    protected static string CompareUrl => CultureInfoManager.GetCurrentCultureUrl("/compare");

    protected static string CostUrl => CultureInfoManager.GetCurrentCultureUrl("/cost");
    protected static string CliUrl => CultureInfoManager.GetCurrentCultureUrl("/cli");

    private bool isHeroInView = true;
    protected ElementReference heroActions;
    /// <summary>
    /// Absent until the hero has rendered.
    /// </summary>
    private ButilSubscription? heroWatch;

    /// <summary>
    /// The closing band is the page's second observed end: while it is in view the call to action stays hidden.
    /// </summary>
    protected ElementReference finalBand;
    private ButilSubscription? finalWatch;

    private bool isFinalInView;

    protected async Task Explain(AppHomeFeature feature)
    {
        // The films assembly is loaded only for a feature without a note, and only once, since
        // filmType stays set afterwards.
        if (feature.Note is null && filmType is null)
        {
            // Under AOT the assembly is already linked in, so only the type lookup is needed.
            if (!AppPlatform.IsAot)
            {
                await lazyAssemblyLoader.LoadAssembliesAsync([FilmsAssembly]);
            }
            // throwOnError makes a missing films type fail here, not later as a null during
            // rendering.
            filmType = Type.GetType(FilmTypeName, throwOnError: true)!;
        }
        playing = feature;
    }

    protected void CloseFilm()
    {
        playing = null;
        isOnboardingFilm = false;
    }

    /// <summary>
    /// The words a feature carries, flattened: a note's lead, facts and closing line, or a film's captions.
    /// </summary>
    protected string TextOf(AppHomeFeature feature)
    {
        if (feature.Note is { } note)
        {
            // Each fact ends with a period so it reads as its own sentence; the lead comes first
            // and the closing line last.
            return string.Join(" ", note.Facts.Select(fact => fact.Term + ": " + fact.Detail + ".").Prepend(note.Lead).Append(note.After)!);
        }

        return new Films.Components.AppHomeFilms(Localizer).CaptionsOf(feature.Id);
    }

    /// <summary>The call to action shows once the hero has scrolled out of view, and hides again while the closing band is in view.</summary>
    protected bool IsCtaShown => !isHeroInView && !isFinalInView;

    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();

        // Both observers are attached only after the first render, when the element references are
        // bound.
        heroWatch = await heroActions.ObserveIntersection(JSRuntime, entries => Track(entries, inView => isHeroInView = inView));
        finalWatch = await finalBand.ObserveIntersection(JSRuntime, entries => Track(entries, inView => isFinalInView = inView));
    }

    /// <summary>
    /// The entry's final state is the last one delivered.
    /// </summary>
    private void Track(IntersectionObserverEntry[] entries, Action<bool> setInView)
    {
        if (entries.Length == 0)
        {
            return;
        }

        // Only the last entry counts, since a batch may hold several transitions for the same
        // element.
        setInView(entries[^1].IsIntersecting);
        // The observer callback arrives from JavaScript outside the renderer's context, so the
        // re-render is marshalled through InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Either subscription stays null if the page is disposed before its first render
        // completes.
        if (heroWatch is not null)
        {
            await heroWatch.DisposeAsync();
        }

        if (finalWatch is not null)
        {
            await finalWatch.DisposeAsync();
        }

        await base.DisposeAsync(disposing);
    }
}
