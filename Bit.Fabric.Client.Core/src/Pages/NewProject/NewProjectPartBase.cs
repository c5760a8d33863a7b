/*
 * Gives each part of the new project page the page's shared NewProjectState, which arrives as a
 * cascading value, along with localized names and number and list formatting. Each part subscribes
 * to the state's Changed event when it initializes and unsubscribes when it is disposed. Because
 * of this, a change made through any part re-renders every part that is showing.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject;

/// <summary>
/// Base of the parts of the new project page: gives them the page's state and the helpers they share.
/// </summary>
public partial class NewProjectPartBase : AppComponentBase
{
    /// <summary>
    /// Whatever part shows is inside the page, so the page passes its own state to them.
    /// </summary>
    [CascadingParameter]
    public NewProjectState? PageState { get; set; }

    /// <summary>
    /// Throws instead of returning null. Any member that reads Store, including OnInitAsync and
    /// DisposeAsync, therefore fails when there is no cascaded state.
    /// </summary>
    protected NewProjectState Store => PageState
        ?? throw new InvalidOperationException("A part of the new project page is shown outside the page.");

    protected static bool IsRtl => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;

    protected NewProjectAnswers Answers => Store.Answers;

    protected NewProjectComputer? DetectedComputer => Store.DetectedComputer;

    /// <summary>
    /// Null once the visitor has picked a computer. Before that, it is the guessed wording if the
    /// browser's OS matched a computer, and the pick wording otherwise.
    /// </summary>
    protected string? ComputerHint => Store.Computer.HasValue
        ? null
        : DetectedComputer.HasValue ? Localizer["NewProjectComputerGuessed"] : Localizer["NewProjectComputerPick"];

    protected override async Task OnInitAsync()
    {
        // Subscribing here lets a change made by any other part re-render this one as well.
        Store.Changed += OnStoreChanged;

        await base.OnInitAsync();
    }

    /// <summary>
    /// Changed can be raised from any caller, so the re-render goes through InvokeAsync to run on
    /// the renderer's context. The returned task is discarded.
    /// </summary>
    private void OnStoreChanged() => _ = InvokeAsync(StateHasChanged);

    protected void OpenHelp(string? topic) => Store.OpenHelp(topic);

    /// <summary>
    /// Any value other than MacOs or Linux gets the Windows name.
    /// </summary>
    protected string ComputerName(NewProjectComputer computer) => computer switch
    {
        NewProjectComputer.MacOs => Localizer["NewProjectMac"],
        NewProjectComputer.Linux => Localizer["NewProjectLinux"],
        _ => Localizer["NewProjectWindows"]
    };

    protected string DeviceName(NewProjectDevice device) => device switch
    {
        NewProjectDevice.Android => Localizer["NewProjectAndroid"],
        NewProjectDevice.Ios => Localizer["NewProjectIphoneAndIpad"],
        NewProjectDevice.Windows => Localizer["NewProjectWindowsApp"],
        _ => Localizer["NewProjectMacApp"]
    };

    /// <summary>
    /// Right-to-left cultures join with the Arabic comma. For example, ["A", "B"] gives "A، B"
    /// there and "A, B" otherwise.
    /// </summary>
    protected static string ListOf(IEnumerable<string> names) => string.Join(IsRtl ? "، " : ", ", names);

    /// <summary>
    /// Whole numbers show no decimals and others show at most one, using the current culture's
    /// separator. For example, 4 gives "4", 1.5 gives "1.5" and 1.04 gives "1".
    /// </summary>
    protected static string Gb(double value) => value.ToString(value % 1 == 0 ? "0" : "0.#", CultureInfo.CurrentCulture);

    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Unsubscribing stops the state, which outlives this part, from calling StateHasChanged on
        // a disposed component.
        Store.Changed -= OnStoreChanged;

        await base.DisposeAsync(disposing);
    }
}
