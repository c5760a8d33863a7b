/*
 * Backs a five-step new-project wizard page whose answers and current step live in one
 * NewProjectState. On init it turns the address query into a case-insensitive dictionary, restores
 * the state from it, and re-renders on every state Changed event. After the first render it also
 * rewrites the browser address on each change, and passes the detected OS name to the state.
 * Dispose removes both handlers.
 */
using Bit.Butil;
using Bit.Fabric.Client.Core.Components.Common;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Linq;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject;

[Route("/new")]
[Route("{culture:nonfile?}/new")]
public partial class NewProjectPage
{
    private readonly NewProjectState state = new();
    NewProjectState Store => state;
    NewProjectAnswers Answers => state.Answers;

    [AutoInject] UserAgent userAgent = default!;
    [AutoInject] History history = default!;

    private static bool IsRtl => System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;

    private void OpenHelp(string topic)
    {
        state.OpenHelp(topic);
    }

    string[] StepTitles => [Localizer["NewProjectStepProduct"], Localizer["NewProjectStepWhatItDoes"], Localizer["NewProjectStepExtras"], Localizer["NewProjectStepDevices"], Localizer["NewProjectStepGetIt"]];
    static string BackIcon => IsRtl ? "Forward" : "Back";
    /// <summary>
    /// Stays on step 0 while the name is invalid; otherwise the stored step is clamped to 0–4, so a
    /// stored 7 shows step 4.
    /// </summary>
    int CurrentStep => Answers.IsNameValid ? Math.Clamp(Store.Step, 0, StepTitles.Length - 1) : 0;
    string SuperTechnicalSummary
    {
        get
        {
            // Counts option keys that resolve to a non-technical option; unknown names are not
            // counted.
            int changed = Answers.TemplateOptions.Keys.Count(name => NewProjectTemplateOption.Find(name) is { IsTechnical: false });
            return changed == 0 ? Localizer["NewProjectSuperTechnicalDefaults"] : Localizer["NewProjectSuperTechnicalChanged", changed];
        }
    }

    protected override async Task OnInitAsync()
    {
        // Duplicate keys keep their first value, and a pair without '=' gets an empty value;
        // "?Name=a+b&name=c" yields name → "a b".
        var query = new System.Uri(NavigationManager.Uri).Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .GroupBy(pair => System.Uri.UnescapeDataString(pair[0]), comparer: StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => System.Uri.UnescapeDataString((group.First() is [_, var value] ? value : string.Empty).Replace('+', ' ')),
                StringComparer.OrdinalIgnoreCase);
        state.Restore(key => query.GetValueOrDefault(key));
        state.Changed += Render;
        await base.OnInitAsync();
    }

    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();
        // Subscribed only here, so the address is not rewritten before the page has rendered.
        state.Changed += WriteAddress;
        state.ReadBrowser((await userAgent.Extract(null)).OsName);
    }

    void WriteAddress() => InvokeAsync(async () =>
    {
        var query = new System.Uri(Answers.ShareLink).Query;
        var step = CurrentStep == 0 ? string.Empty : "step=" + CurrentStep.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Uri.Query keeps its leading '?': "?a=1" with step 2 gives "?a=1&step=2", an empty query
        // gives "?step=2", and step 0 leaves the query unchanged.
        var address = step == "" ? query : query == "" ? "?" + step : query + "&" + step;
        await history.ReplaceState(null, new System.Uri(NavigationManager.Uri).AbsolutePath + address);
    });

    private void Render() => InvokeAsync(StateHasChanged);

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Removing WriteAddress does nothing if the first render never added it.
        state.Changed -= Render;
        state.Changed -= WriteAddress;
        await base.DisposeAsync(disposing);
    }
}
