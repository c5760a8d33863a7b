/*
 * Adds Classes and Styles cascade values to six parameter classes, each paired with one component
 * type. Every UpdateParameters does the same three steps in the same order: the base parameters
 * first, then Classes, then Styles. Each step passes the property name, the cascade's value and a
 * getter/setter pair for the component's matching property to TakeFromCascade. A null cascade
 * value skips its step entirely.
 */
namespace Bit.BlazorUI;

public partial class BitAiArtifactPartViewParams
{
    /// <summary>
    /// These are the cascade's values, not the component's. The component only receives them
    /// through UpdateParameters.
    /// </summary>
    public BitAiArtifactPartViewClassStyles? Classes { get; set; }
    public BitAiArtifactPartViewClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiArtifactPartView bitAiArtifactPartView)
    {
        // Base values are handed over before the class and style pairs.
        UpdateBaseParameters(bitAiArtifactPartView);
        // The lambdas let TakeFromCascade read and write the component's own Classes without
        // knowing its type. The name string identifies which parameter is meant.
        if (Classes is not null) bitAiArtifactPartView.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        // Same as Classes: nothing is passed when Styles is null.
        if (Styles is not null) bitAiArtifactPartView.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}

public partial class BitAiChatMessageParams
{
    public BitAiChatMessageClassStyles? Classes { get; set; }
    public BitAiChatMessageClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiChatMessage bitAiChatMessage)
    {
        // Same order as the other classes here, with base values before Classes and Styles.
        UpdateBaseParameters(bitAiChatMessage);
        // The getter and setter reach BitAiChatMessage.Classes, the component's property of the
        // same name.
        if (Classes is not null) bitAiChatMessage.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiChatMessage.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}

public partial class BitAiCitationMarkerParams
{
    public BitAiCitationMarkerClassStyles? Classes { get; set; }
    public BitAiCitationMarkerClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiCitationMarker bitAiCitationMarker)
    {
        UpdateBaseParameters(bitAiCitationMarker);
        // A cascade that sets only Styles leaves the marker's Classes alone.
        if (Classes is not null) bitAiCitationMarker.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiCitationMarker.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}

public partial class BitAiCodeBlockViewParams
{
    public BitAiCodeBlockViewClassStyles? Classes { get; set; }
    public BitAiCodeBlockViewClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiCodeBlockView bitAiCodeBlockView)
    {
        // Base values first, then the two class/style pairs.
        UpdateBaseParameters(bitAiCodeBlockView);
        if (Classes is not null) bitAiCodeBlockView.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiCodeBlockView.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}

public partial class BitAiToolCallViewParams
{
    public BitAiToolCallViewClassStyles? Classes { get; set; }
    public BitAiToolCallViewClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiToolCallView bitAiToolCallView)
    {
        UpdateBaseParameters(bitAiToolCallView);
        // The pair reads and writes the tool call view's own Classes.
        if (Classes is not null) bitAiToolCallView.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiToolCallView.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}

public partial class BitAiToolResultViewParams
{
    public BitAiToolResultViewClassStyles? Classes { get; set; }
    public BitAiToolResultViewClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiToolResultView bitAiToolResultView)
    {
        UpdateBaseParameters(bitAiToolResultView);
        // Mirrors the Classes step for Styles; null means the step is skipped.
        if (Classes is not null) bitAiToolResultView.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiToolResultView.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}
