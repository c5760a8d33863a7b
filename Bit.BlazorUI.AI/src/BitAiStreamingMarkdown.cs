/*
 * Renders Markdown text that may still be arriving, by feeding Text to an incremental parser and
 * handing the parsed document to an embedded BitAiMarkdownView. SetParametersAsync copies the
 * parameters it knows into properties and passes the rest on through ParametersCache.
 * OnParametersSet builds a new parser only when the Options.Markdown reference changes. It
 * reparses only when Text or Streaming differ from the last parse, so other re-renders reuse the
 * cached _document. BuildRenderTree reads only that cached document, and disposal drops both the
 * parser and the document.
 */
using Microsoft.AspNetCore.Components.Rendering;
using static Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers;

namespace Bit.BlazorUI;

/// <inheritdoc cref="BitAiStreamingMarkdown"/>
public partial class BitAiStreamingMarkdown : BitAiComponentBase
{
    /// <summary>
    /// The incremental parser and the options it was built with. Rebuilt in <see cref="OnParametersSet"/>
    /// when the options reference changes.
    /// </summary>
    private BitAiIncrementalMarkdownParser? _parser;
    /// <summary>
    /// The options reference the current parser was built with; OnParametersSet compares it by
    /// reference, not by value, so mutating the same options object does not rebuild the parser.
    /// </summary>
    private BitAiMarkdownOptions? _parserOptions;

    /// <summary>
    /// Result of the last parse, passed unchanged to the view on every render; null before the
    /// first parse and after disposal.
    /// </summary>
    private BitAiMarkdownDocument? _document;
    /// <summary>
    /// Snapshot of the Text value that produced _document; OnParametersSet sets it to null after
    /// building a new parser.
    /// </summary>
    private string? _lastText;
    /// <summary>
    /// Starts true so that a first call with Streaming false still parses: for example, Text null
    /// and Streaming false give null == null for the text but true != false for the flag, so Parse
    /// runs.
    /// </summary>
    private bool _lastStreaming = true;

    /// <summary>
    /// Cascading parameters to bundle common parameters of the component.
    /// </summary>
    [CascadingParameter(Name = "BitParams.BitAiStreamingMarkdown")]
    public BitAiStreamingMarkdownParams? CascadingParameters { get; set; }

    /// <summary>
    /// The citations the rendered Markdown can refer to.
    /// </summary>
    [Parameter] public IReadOnlyList<BitAiCitation>? Citations { get; set; }

    /// <summary>
    /// Custom CSS classes for different parts of the component.
    /// </summary>
    [Parameter, ResetClassBuilder]
    public BitAiStreamingMarkdownClassStyles? Classes { get; set; }

    /// <summary>
    /// The callback for when a citation is clicked.
    /// </summary>
    [Parameter] public EventCallback<BitAiCitation> OnCitationClick { get; set; }

    /// <summary>
    /// Whether the text is still being streamed.
    /// </summary>
    [Parameter] public bool Streaming { get; set; }

    /// <summary>
    /// Custom CSS styles for different parts of the component.
    /// </summary>
    [Parameter, ResetStyleBuilder]
    public BitAiStreamingMarkdownClassStyles? Styles { get; set; }

    /// <summary>
    /// The Markdown source text to render.
    /// </summary>
    [Parameter] public string? Text { get; set; }

    /// <inheritdoc />
    protected override string RootElementClass => "bit-aismd";

    /// <inheritdoc />
    protected override void RegisterCssClasses()
    {
        // The lambda reads Classes when the builder evaluates it, so a new Classes object takes
        // effect once SetParametersAsync has reset the builder.
        ClassBuilder.Register(() => Classes?.Root);
    }

    /// <inheritdoc />
    protected override void RegisterCssStyles()
    {
        StyleBuilder.Register(() => Styles?.Root);
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        CascadingParameters?.UpdateParameters(this);

        // Read on every parameter pass; the parser rebuild below depends only on whether this
        // reference changed.
        var resolved = Options.Markdown;

        // Keep the incremental state while the effective options are unchanged; only a different options
        // reference forces a pipeline rebuild + full reparse.
        if (_parser == null || !ReferenceEquals(_parserOptions, resolved))
        {
            _parser = new BitAiIncrementalMarkdownParser(resolved);
            _parserOptions = resolved;
            _lastText = null; // force the next parse to run against the fresh state
        }

        // Re-evaluate only when the inputs changed: unrelated state changes keep the current document.
        if (_lastText != Text || _lastStreaming != Streaming)
        {
            _lastText = Text;
            _lastStreaming = Streaming;
            // isComplete is the inverse of Streaming, so when Streaming switches from true to
            // false the same text is parsed again as complete, even though Text is unchanged.
            _document = _parser.Parse(Text, isComplete: !Streaming);
        }

        // Runs after _document is updated, so anything the base does on parameter set already sees
        // the new document.
        base.OnParametersSet();
    }

    /// <inheritdoc />
    protected override async ValueTask DisposeAsync(bool disposing)
    {
        // Skips a second disposal and the non-disposing path; only the first disposing call
        // releases the parser.
        if (IsDisposed || !disposing) return;

        // Drop the retained parser state and document.
        _parser?.Reset();
        _parser = null;
        _document = null;

        // Base disposal runs last, after the parser has been reset and both references cleared.
        await base.DisposeAsync(disposing);
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The sequence numbers are fixed constants so the renderer can diff each attribute and
        // child against the previous render.
        __builder.OpenElement(0, "div");
        __builder.AddMultipleAttributes(1, TypeCheck(HtmlAttributes));
        __builder.AddAttribute(2, "id", _Id);
        __builder.AddAttribute(3, "style", StyleBuilder.Value);
        __builder.AddAttribute(4, "class", ClassBuilder.Value);
        __builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        __builder.AddElementReferenceCapture(6, __value => RootElement = __value);
        __builder.OpenComponent<BitAiMarkdownView>(7);
        // Passes the cached document, not Text, so rendering never triggers a parse.
        __builder.AddComponentParameter(8, nameof(BitAiMarkdownView.Document), TypeCheck(_document));
        __builder.AddComponentParameter(9, nameof(BitAiMarkdownView.Citations), TypeCheck(Citations));
        __builder.AddComponentParameter(10, nameof(BitAiMarkdownView.OnCitationClick), TypeCheck(EventCallback.Factory.Create<BitAiCitation>(this, OnCitationClick)));
        // The caret is shown exactly while Streaming is true, independent of whether the document
        // changed.
        __builder.AddComponentParameter(11, nameof(BitAiMarkdownView.ShowCaret), TypeCheck(Streaming));
        __builder.AddComponentParameter(12, nameof(BitAiMarkdownView.Classes), TypeCheck(Classes?.Markdown));
        __builder.AddComponentParameter(13, nameof(BitAiMarkdownView.Styles), TypeCheck(Styles?.Markdown));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>
    /// Names of parameters supplied explicitly in the current SetParametersAsync call;
    /// IsSetByMarkup reads it.
    /// </summary>
    private readonly HashSet<string> __assignedParameters = [];

    /// <inheritdoc />
    [ExcludeFromCodeCoverage]
    public override async Task SetParametersAsync(ParameterView parameters)
    {
        // Cleared on each call so that a parameter left out of this call no longer counts as set
        // by markup.
        __assignedParameters.Clear();
        // Reset so a cascade that is no longer supplied does not keep its old value; it is
        // reassigned only if the parameter is present.
        CascadingParameters = null;

        // Working copy of the incoming parameters; each handled key is removed, and whatever
        // remains is stored in ParametersCache.
        var parametersCopy = TakeParametersDictionary(parameters);

        foreach (var parameter in parametersCopy)
        {
            switch (parameter.Key)
            {
                case nameof(Citations):
                    {
                        __assignedParameters.Add(nameof(Citations));
                        var __typed = (IReadOnlyList<BitAiCitation>?)parameter.Value;
                        Citations = __typed;
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                case nameof(Classes):
                    {
                        __assignedParameters.Add(nameof(Classes));
                        var __typed = (BitAiStreamingMarkdownClassStyles?)parameter.Value;
                        // The class-styles type shown defines no Equals, so this compares
                        // references; mutating the same Classes instance does not reset the
                        // builder.
                        var __changed = !EqualityComparer<BitAiStreamingMarkdownClassStyles?>.Default.Equals(Classes, __typed);
                        Classes = __typed;
                        if (__changed) { ClassBuilder.Reset(); }
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                case nameof(OnCitationClick):
                    {
                        __assignedParameters.Add(nameof(OnCitationClick));
                        // A null value leaves the callback at its default, which has no delegate.
                        var __typed = parameter.Value != null ? (EventCallback<BitAiCitation>)parameter.Value : default;
                        OnCitationClick = __typed;
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                case nameof(Streaming):
                    {
                        __assignedParameters.Add(nameof(Streaming));
                        // A null value is treated as false.
                        var __typed = parameter.Value != null ? (bool)parameter.Value : false;
                        Streaming = __typed;
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                case nameof(Styles):
                    {
                        __assignedParameters.Add(nameof(Styles));
                        var __typed = (BitAiStreamingMarkdownClassStyles?)parameter.Value;
                        var __changed = !EqualityComparer<BitAiStreamingMarkdownClassStyles?>.Default.Equals(Styles, __typed);
                        Styles = __typed;
                        if (__changed) { StyleBuilder.Reset(); }
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                case nameof(Text):
                    {
                        __assignedParameters.Add(nameof(Text));
                        var __typed = (string?)parameter.Value;
                        Text = __typed;
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                case nameof(CascadingParameters):
                    {
                        __assignedParameters.Add(nameof(CascadingParameters));
                        var __typed = (BitAiStreamingMarkdownParams?)parameter.Value;
                        CascadingParameters = __typed;
                        parametersCopy.Remove(parameter.Key);
                        break;
                    }
                default:
                    break;
            }
        }

        // Only parameters this component does not declare remain here, for the base class to
        // consume.
        ParametersCache = parametersCopy;
        // The base receives an empty view; the remaining parameters reach it only through
        // ParametersCache.
        await base.SetParametersAsync(ParameterView.Empty);
    }

    /// <summary>
    /// True if the name was assigned in this call, or if the base also reports it as set.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private protected override bool IsSetByMarkup(string name) => __assignedParameters.Contains(name) || base.IsSetByMarkup(name);

    /// <summary>
    /// Exposes the cascaded bundle to the base through its common parameters interface.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private protected override IBitComponentParams? CascadedParams => CascadingParameters;
}
