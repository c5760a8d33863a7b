using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Frozen;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BlazorUI;

public partial class BitAiCitationMarker : BitAiComponentBase
{
    [CascadingParameter(Name = "BitParams.BitAiCitationMarker")] public BitAiCitationMarkerParams? CascadingParameters { get; set; }

    /// <summary>
    /// The citation this marker renders — its number and the source it points at.
    /// </summary>
    [Parameter, EditorRequired] public BitAiCitation Citation { get; set; } = default!;

    /// <summary>
    /// Custom CSS classes for different elements of the component.
    /// </summary>
    [Parameter, ResetClassBuilder] public BitAiCitationMarkerClassStyles? Classes { get; set; }

    /// <summary>
    /// Raised when the marker is activated. The marker signals intent;
    /// opening the cited source is left to the application.
    /// </summary>
    [Parameter] public EventCallback<BitAiCitation> OnActivate { get; set; }

    /// <summary>
    /// Custom CSS styles for different elements of the component.
    /// </summary>
    [Parameter, ResetStyleBuilder] public BitAiCitationMarkerClassStyles? Styles { get; set; }

    protected override string RootElementClass => "bit-aicmk";

    protected override void RegisterCssClasses()
    {
        ClassBuilder.Register(() => Classes?.Root);
    }

    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    protected override void OnParametersSet()
    {
        // Cascaded values are applied before the base runs, so the base sees them as parameters.
        CascadingParameters?.UpdateParameters(this);

        base.OnParametersSet();
    }

    /// <summary>
    /// Native tooltip revealing the marker's target — the source title, and the quoted passage once
    /// one is carried. The passage is clipped to keep the tooltip readable.
    /// </summary>
    private string? _Tooltip
    {
        get
        {
            var quote = Citation.Quote;

            // Without a quote the tooltip is the title alone; with one, a blank line separates
            // title and clipped passage.
            return string.IsNullOrEmpty(quote) ? Citation.Source.Title : Citation.Source.Title + "\n\n" + Truncate(quote);
        }
    }

    private async Task HandleOnClick()
    {
        // Guarded here too, since a splatted attribute or a script could still raise the click
        // while disabled.
        if (Disabled) return;

        await OnActivate.InvokeAsync(Citation);
    }

    /// <summary>
    /// Keeps an over-long quote from stretching the tooltip past what can be read at a glance.
    /// </summary>
    private static string Truncate(string value) => value.Length <= 220
        ? value
        : $"{value.AsSpan(0, 220).TrimEnd()}...";
}
