namespace Bit.BlazorUI;

/// <summary>
/// The parameters a cascade gives every <see cref="BitAiAgentRunView"/> below it.
/// </summary>
public class BitAiAgentRunViewParams : BitComponentBaseParams
{
    public BitAiAgentRunViewClassStyles? Classes { get; set; }
    public BitAiAgentRunViewClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiAgentRunView bitAiAgentRunView)
    {
        UpdateBaseParameters(bitAiAgentRunView);
        if (Classes is not null) bitAiAgentRunView.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiAgentRunView.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}

/// <summary>
/// The parameters a cascade gives every <see cref="BitAiArtifactView"/> below it.
/// </summary>
public class BitAiArtifactViewParams : BitComponentBaseParams
{
    public BitAiArtifactViewClassStyles? Classes { get; set; }
    public BitAiArtifactViewClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiArtifactView bitAiArtifactView)
    {
        UpdateBaseParameters(bitAiArtifactView);
        if (Classes is not null) bitAiArtifactView.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiArtifactView.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}

/// <summary>
/// The parameters a cascade gives every <see cref="BitAiMarkdownView"/> below it.
/// </summary>
public class BitAiMarkdownViewParams : BitComponentBaseParams
{
    public BitAiMarkdownViewClassStyles? Classes { get; set; }
    public BitAiMarkdownViewClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiMarkdownView bitAiMarkdownView)
    {
        UpdateBaseParameters(bitAiMarkdownView);
        if (Classes is not null) bitAiMarkdownView.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiMarkdownView.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}

/// <summary>
/// The parameters a cascade gives every <see cref="BitAiMessageList"/> below it.
/// </summary>
public class BitAiMessageListParams : BitComponentBaseParams
{
    public BitAiMessageListClassStyles? Classes { get; set; }
    public BitAiMessageListClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiMessageList bitAiMessageList)
    {
        UpdateBaseParameters(bitAiMessageList);
        if (Classes is not null) bitAiMessageList.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiMessageList.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}

/// <summary>
/// The parameters a cascade gives every <see cref="BitAiMessagePartView"/> below it.
/// </summary>
public class BitAiMessagePartViewParams : BitComponentBaseParams
{
    public BitAiMessagePartViewClassStyles? Classes { get; set; }
    public BitAiMessagePartViewClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiMessagePartView bitAiMessagePartView)
    {
        UpdateBaseParameters(bitAiMessagePartView);
        if (Classes is not null) bitAiMessagePartView.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiMessagePartView.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}

/// <summary>
/// The parameters a cascade gives every <see cref="BitAiVoiceInput"/> below it.
/// </summary>
public class BitAiVoiceInputParams : BitComponentBaseParams
{
    public BitAiVoiceInputClassStyles? Classes { get; set; }
    public BitAiVoiceInputClassStyles? Styles { get; set; }

    /// <summary>Gives the component each value it did not get from the markup.</summary>
    public void UpdateParameters(BitAiVoiceInput bitAiVoiceInput)
    {
        UpdateBaseParameters(bitAiVoiceInput);
        if (Classes is not null) bitAiVoiceInput.TakeFromCascade(nameof(Classes), Classes, c => c.Classes, (c, v) => c.Classes = v);
        if (Styles is not null) bitAiVoiceInput.TakeFromCascade(nameof(Styles), Styles, c => c.Styles, (c, v) => c.Styles = v);
    }
}
