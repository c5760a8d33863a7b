namespace Bit.BlazorUI;

/// <summary>
/// The token usage of a reply or agent run: total tokens, output speed and time to first token.
/// </summary>
public class BitAiTokenUsageView : BitAiComponentBase
{
    /// <summary>Custom CSS classes for the elements of the view.</summary>
    [Parameter, ResetClassBuilder] public BitAiTokenUsageViewClassStyles? Classes { get; set; }

    /// <summary>The generation metadata the speed and latency come from.</summary>
    [Parameter] public BitAiGenerationMetadata? Metadata { get; set; }

    /// <summary>Whether the output speed (tokens per second) is shown.</summary>
    [Parameter] public bool ShowSpeed { get; set; } = true;

    /// <summary>Custom CSS styles for the elements of the view.</summary>
    [Parameter, ResetStyleBuilder] public BitAiTokenUsageViewClassStyles? Styles { get; set; }

    /// <summary>The token counts to show.</summary>
    [Parameter] public BitAiTokenUsage Usage { get; set; }

    protected override string RootElementClass => "bit-aitus";

    protected override void RegisterCssClasses() => ClassBuilder.Register(() => Classes?.Root);

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    /// <summary>Output tokens per second after the first token; null when the times are not known.</summary>
    private double? _Speed
    {
        get
        {
            if (Metadata is not { StartedAt: { } started, CompletedAt: { } completed } || Usage.OutputTokens <= 0) return null;

            var seconds = (completed - started - (Metadata.TimeToFirstToken ?? TimeSpan.Zero)).TotalSeconds;
            return seconds > 0 ? Usage.OutputTokens / seconds : null;
        }
    }

    private string _Details => string.Join("\n", new[]
    {
        Strings.UsageLine(Strings.InputTokens, Usage.InputTokens),
        Strings.UsageLine(Strings.OutputTokens, Usage.OutputTokens),
        Usage.CachedTokens > 0 ? Strings.UsageLine(Strings.CachedTokens, Usage.CachedTokens) : null,
        Usage.ReasoningTokens > 0 ? Strings.UsageLine(Strings.ReasoningTokens, Usage.ReasoningTokens) : null,
    }.Where(line => line is not null));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddMultipleAttributes(1, HtmlAttributes);
        builder.AddAttribute(2, "id", _Id);
        builder.AddAttribute(3, "style", StyleBuilder.Value);
        builder.AddAttribute(4, "class", ClassBuilder.Value);
        builder.AddAttribute(5, "title", _Details);
        builder.AddElementReferenceCapture(6, element => RootElement = element);

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", $"bit-aitus-tkn {Classes?.Tokens}");
        builder.AddAttribute(9, "style", Styles?.Tokens);
        builder.AddContent(10, $"{Strings.FormatTokens(Usage.TotalTokens)} {Strings.Tokens}");
        builder.CloseElement();

        if (ShowSpeed && _Speed is { } speed)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", $"bit-aitus-spd {Classes?.Speed}");
            builder.AddAttribute(13, "style", Styles?.Speed);
            builder.AddContent(14, Strings.TokensPerSecond(speed));
            builder.CloseElement();
        }

        if (Metadata?.TimeToFirstToken is { } latency)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", $"bit-aitus-lat {Classes?.Latency}");
            builder.AddAttribute(17, "style", Styles?.Latency);
            builder.AddAttribute(18, "title", Strings.TimeToFirstToken);
            builder.AddContent(19, Strings.FormatDuration(latency));
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
