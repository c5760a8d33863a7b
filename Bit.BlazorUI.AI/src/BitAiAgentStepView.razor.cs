/*
 * Builds the markup of an agent step: a status marker, a title row with a live or recorded
 * duration, the localized status text, optional detail and summary, one tag per referenced tool
 * call, and a failure block with a collapsible detail. Tool-call ids are resolved against the
 * conversation's messages, newest first. SetParametersAsync assigns the known parameters itself,
 * resets the class or style builder only when Classes or Styles change, and records which names
 * were supplied for IsSetByMarkup. BuildRenderTree reads the step status once per render and
 * resets the class builder when that status differs from the last one it saw.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BlazorUI;

public partial class BitAiAgentStepView
{
    /// <summary>
    /// Classes handed to every tool-call tag, combined from the fixed repair-icon classes and the
    /// caller's ToolCallTag entries through BitAiIconClasses.With and fetched from
    /// _toolCallTagClasses rather than built inline.
    /// </summary>
    private BitTagClassStyles _ToolCallTagClasses => _toolCallTagClasses.Get(
        "bit-icon-ai bit-icon-ai--Repair",
        Classes?.ToolCallTag,
        (c, t) => BitAiIconClasses.With(c, t));

    /// <summary>Id of the error-detail region — disclosure linkage for the details toggle button.</summary>
    private string _ErrorDetailId => _Id + "-edt";

    /// <summary>
    /// A disabled view ignores the toggle, so the detail keeps whatever state it had.
    /// </summary>
    private void ToggleErrorDetail()
    {
        if (Disabled) return;

        _showErrorDetail = !_showErrorDetail;
    }

    /// <summary>
    /// Resolves the summary's tool-call reference against the conversation's own history. Searches
    /// newest-first, so on an accidental duplicate id the most recent call wins.
    /// </summary>
    private BitAiToolCallPart? FindToolCall(string toolCallId)
    {
        // With no conversation or no message list, every id stays unresolved and its tag shows the
        // raw id.
        var messages = Conversation?.Messages;

        if (messages is null) return null;

        // Example: with messages [A, B, C] where both A and C contain the id, the scan reaches C
        // first and returns C's part.
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            var call = messages[i].FindToolCall(toolCallId);

            if (call is not null) return call;
        }

        return null;
    }

#pragma warning disable 1998

    //start of generated code//
#pragma warning disable 1591
    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    public override async Task SetParametersAsync(ParameterView parameters)
    {
        // Clearing both fields first means a parameter or cascading value that is absent from this
        // round does not linger from an earlier round.
        __assignedParameters.Clear();
        CascadingParameters = null;
        // Each recognized key is removed from this dictionary, so only the parameters this class
        // does not handle remain for the base.
        var __parameterDictionary = TakeParametersDictionary(parameters);
        foreach (var parameter in __parameterDictionary)
        {
            switch (parameter.Key)
            {
                case nameof(Classes):
                    __assignedParameters.Add(nameof(Classes));
                    var __Classes = (BitAiAgentStepViewClassStyles?)parameter.Value;

                    // The shown class does not override Equals, so this is a reference comparison:
                    // mutating the same Classes instance does not trigger a reset.
                    var __Classes_HasChanged = !EqualityComparer<BitAiAgentStepViewClassStyles?>.Default.Equals(Classes, __Classes);
                    Classes = __Classes;
                    if (__Classes_HasChanged)
                    {
                        // Reset makes the registered class lambdas re-evaluate against the new
                        // Classes.
                        ClassBuilder.Reset();
                    }

                    __parameterDictionary.Remove(parameter.Key);
                    break;
                case nameof(Conversation):
                    __assignedParameters.Add(nameof(Conversation));
                    var __Conversation = (BitAiConversation?)parameter.Value;

                    // No change check is needed here because tool calls are looked up again on
                    // every render.
                    Conversation = __Conversation;
                    __parameterDictionary.Remove(parameter.Key);
                    break;
                case nameof(Step):
                    __assignedParameters.Add(nameof(Step));
                    var __Step = (BitAiAgentStep)parameter.Value;

                    // Only assigned here; hooking the Changed event happens later in
                    // OnParametersSet.
                    Step = __Step;
                    __parameterDictionary.Remove(parameter.Key);
                    break;
                case nameof(Styles):
                    __assignedParameters.Add(nameof(Styles));
                    var __Styles = (BitAiAgentStepViewClassStyles?)parameter.Value;

                    var __Styles_HasChanged = !EqualityComparer<BitAiAgentStepViewClassStyles?>.Default.Equals(Styles, __Styles);
                    Styles = __Styles;
                    if (__Styles_HasChanged)
                    {
                        StyleBuilder.Reset();
                    }

                    __parameterDictionary.Remove(parameter.Key);
                    break;
                case nameof(CascadingParameters):
                    __assignedParameters.Add(nameof(CascadingParameters));
                    var __CascadingParameters = (BitAiAgentStepViewParams?)parameter.Value;

                    CascadingParameters = __CascadingParameters;
                    __parameterDictionary.Remove(parameter.Key);
                    break;
            }
        }
        // Leftover parameters go to the cache, and the base receives an empty view so that nothing
        // is assigned twice.
        ParametersCache = __parameterDictionary;
        await base.SetParametersAsync(ParameterView.Empty);
    }
    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    private protected override bool IsSetByMarkup(string name)
    {
        // A name counts as set when this class received it in the current round or the base
        // reports it.
        return __assignedParameters.Contains(name) || base.IsSetByMarkup(name);
    }
    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    private protected override IBitComponentParams? CascadedParams => CascadingParameters;
    private readonly HashSet<string> __assignedParameters = [];
#pragma warning restore 1591
    //end of generated code//

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Reading the status once keeps the root class, marker, duration and status text
        // consistent within a single render.
        var status = Step.Status;

        // Example: a move from Running to Completed resets the builder, so the root class changes
        // from bit-aiasv-run to bit-aiasv-cmp.
        if (_classStatus != status)
        {
            _classStatus = status;

            ClassBuilder.Reset();
        }

        __builder.OpenElement(0, "div");
        __builder.AddMultipleAttributes(1, HtmlAttributes);
        __builder.AddAttribute(2, "id", _Id);
        __builder.AddAttribute(3, "style", StyleBuilder.Value);
        __builder.AddAttribute(4, "class", ClassBuilder.Value);
        __builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
        __builder.AddElementReferenceCapture(6, element => RootElement = element);

        // Decorative marker: the localized status name on the row carries the meaning.
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "aria-hidden", "true");
        __builder.AddAttribute(9, "style", Styles?.Marker);
        __builder.AddAttribute(10, "class", $"bit-aiasv-mrk {Classes?.Marker}");

        // Only a completed step gets an icon; for any other status the marker span stays empty and
        // is styled through the root status class.
        if (status == BitAiAgentStepStatus.Completed)
        {
            __builder.OpenComponent<BitIcon>(11);
            __builder.AddComponentParameter(12, nameof(BitIcon.IconName), "Accept");
            __builder.AddComponentParameter(13, nameof(BitIcon.Style), Styles?.MarkerIcon);
            __builder.AddComponentParameter(14, nameof(BitIcon.Class), $"bit-aiasv-mic {Classes?.MarkerIcon}");
            __builder.CloseComponent();
        }

        __builder.CloseElement();

        __builder.AddMarkupContent(15, "\n\n    ");

        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "style", Styles?.Body);
        __builder.AddAttribute(18, "class", $"bit-aiasv-bdy {Classes?.Body}");

        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "style", Styles?.Title);
        __builder.AddAttribute(21, "class", $"bit-aiasv-ttl {Classes?.Title}");

        __builder.OpenElement(22, "span");
        __builder.AddContent(23, Step.Title);
        __builder.CloseElement();

        // The live clock is dropped once the step settles; the recorded duration takes its place.
        if (status == BitAiAgentStepStatus.Running && Step.StartedAt is { } startedAt)
        {
            // The elapsed time is now minus StartedAt, recomputed each second while SyncClock's
            // timer requests renders.
            __builder.OpenElement(24, "span");
            __builder.AddAttribute(25, "style", Styles?.Duration);
            __builder.AddAttribute(26, "class", $"bit-aiasv-dur {Classes?.Duration}");
            __builder.AddContent(27, Strings.FormatDuration(DateTimeOffset.UtcNow - startedAt));
            __builder.CloseElement();
        }
        else if (Step.Duration is { } duration && status != BitAiAgentStepStatus.Running)
        {
            // The recorded Duration appears only for a step that is not running; a running step
            // without a StartedAt shows no duration at all.
            __builder.OpenElement(28, "span");
            __builder.AddAttribute(29, "style", Styles?.Duration);
            __builder.AddAttribute(30, "class", $"bit-aiasv-dur {Classes?.Duration}");
            __builder.AddContent(31, Strings.FormatDuration(duration));
            __builder.CloseElement();
        }

        __builder.CloseElement();

        __builder.AddMarkupContent(32, "\n\n        ");

        // Status is carried in text as well as tone and icon; colour never carries meaning alone.
        __builder.OpenElement(33, "span");
        __builder.AddAttribute(34, "class", "bit-aiasv-sts");
        // The status is always rendered as localized text, including for Pending.
        __builder.AddContent(35, Strings.AgentStepStatus(status));
        __builder.CloseElement();

        // Both null and empty details render nothing; the summary below follows the same rule.
        if (Step.Detail is { Length: > 0 } detail)
        {
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "style", Styles?.Detail);
            __builder.AddAttribute(38, "class", $"bit-aiasv-dtl {Classes?.Detail}");
            __builder.AddContent(39, detail);
            __builder.CloseElement();
        }

        if (Step.Summary is { Length: > 0 } summary)
        {
            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "style", Styles?.Summary);
            __builder.AddAttribute(42, "class", $"bit-aiasv-smr {Classes?.Summary}");
            __builder.AddContent(43, summary);
            __builder.CloseElement();
        }

        if (Step.ToolCallIds.Count > 0)
        {
            __builder.OpenElement(44, "ul");
            __builder.AddAttribute(45, "aria-label", Strings.ToolCalls);
            __builder.AddAttribute(46, "style", Styles?.ToolCalls);
            __builder.AddAttribute(47, "class", $"bit-aiasv-tls {Classes?.ToolCalls}");

            foreach (var toolCallId in Step.ToolCallIds)
            {
                // Each id triggers its own newest-first scan of the messages, so the cost grows
                // with the number of ids times the number of messages.
                var toolCall = FindToolCall(toolCallId);

                // Bouncing dots appear only for Pending or Running calls; an unresolved id counts
                // as not running.
                var isRunning = toolCall?.Status is BitAiToolCallStatus.Pending or BitAiToolCallStatus.Running;

                // A call awaiting approval gets the Error colour, and every other state keeps the
                // tag's default colour.
                BitColor? tagColor = toolCall?.Status == BitAiToolCallStatus.AwaitingApproval ? BitColor.Error : null;

                __builder.OpenElement(48, "li");
                __builder.AddAttribute(49, "style", Styles?.ToolCall);
                __builder.AddAttribute(50, "class", $"bit-aiasv-tli {Classes?.ToolCall}");
                // Keying each item by id lets the diff keep an item's tag with its id when the
                // list order changes.
                __builder.SetKey(toolCallId);

                // An id that never resolved to a part keeps the raw id as its name and shows no running dots.
                __builder.OpenComponent<BitTag>(51);
                __builder.AddComponentParameter(52, nameof(BitTag.IconName), "Repair");
                // If a resolved call has a null ToolName, the text falls back to the id, but the
                // title below ends up null.
                __builder.AddComponentParameter(53, nameof(BitTag.Text), toolCall?.ToolName ?? toolCallId);
                __builder.AddComponentParameter(54, nameof(BitTag.Title), toolCall is null ? toolCallId : toolCall.ToolName);
                __builder.AddComponentParameter(55, nameof(BitTag.Color), tagColor);
                __builder.AddComponentParameter(56, nameof(BitTag.Disabled), Disabled);
                __builder.AddComponentParameter(57, nameof(BitTag.SuffixTemplate), isRunning ? _runningDots : null);
                __builder.AddComponentParameter(58, nameof(BitTag.Class), "bit-tag-dft-ter");
                __builder.AddComponentParameter(59, nameof(BitTag.Styles), Styles?.ToolCallTag);
                __builder.AddComponentParameter(60, nameof(BitTag.Classes), _ToolCallTagClasses);
                __builder.CloseComponent();

                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        // The failure block appears whenever Error is set, regardless of the step status.
        if (Step.Error is { } error)
        {
            __builder.OpenElement(61, "div");
            __builder.AddAttribute(62, "style", Styles?.Error);
            __builder.AddAttribute(63, "class", $"bit-aiasv-err {Classes?.Error}");
            __builder.AddContent(64, error.Message);
            __builder.CloseElement();

            // The toggle exists only when there is non-empty detail to reveal.
            if (error.Detail is { Length: > 0 } errorDetail)
            {
                // The detail is a disclosure: the toggle names it, flags its state and points at the region it reveals.
                __builder.OpenComponent<BitButton>(65);
                __builder.AddComponentParameter(66, nameof(BitButton.ButtonType), BitButtonType.Button);
                __builder.AddComponentParameter(67, nameof(BitButton.Variant), BitVariant.Text);
                __builder.AddComponentParameter(68, nameof(BitButton.Size), BitSize.Small);
                __builder.AddComponentParameter(69, nameof(BitButton.Class), "bit-btn-dft-ter bit-aiasv-edb");
                __builder.AddComponentParameter(70, nameof(BitButton.Disabled), Disabled);
                // The callback ignores the bool the button supplies and just flips the expanded
                // state.
                __builder.AddComponentParameter(71, nameof(BitButton.OnClick), EventCallback.Factory.Create<bool>(this, ToggleErrorDetail));
                __builder.AddComponentParameter(72, "aria-expanded", _showErrorDetail ? "true" : "false");
                // aria-controls is emitted only while expanded, because only then does the region
                // with that id exist.
                __builder.AddComponentParameter(73, "aria-controls", _showErrorDetail ? _ErrorDetailId : null);
                __builder.AddComponentParameter(74, nameof(BitButton.Styles), Styles?.ErrorDetailButton);
                __builder.AddComponentParameter(75, nameof(BitButton.Classes), Classes?.ErrorDetailButton);
                __builder.AddAttribute(76, nameof(BitButton.ChildContent), (RenderFragment)(content =>
                {
                    // The button label follows the expanded state, switching between the localized
                    // show and hide wording.
                    content.AddContent(77, _showErrorDetail ? Strings.HideDetails : Strings.ShowDetails);
                }));
                __builder.CloseComponent();

                if (_showErrorDetail)
                {
                    __builder.OpenElement(78, "div");
                    // Shares its id with the button's aria-controls, which links the toggle to the
                    // region it reveals.
                    __builder.AddAttribute(79, "id", _ErrorDetailId);
                    __builder.AddAttribute(80, "data-bit-ai-scroll");
                    __builder.AddAttribute(81, "style", Styles?.ErrorDetail);
                    __builder.AddAttribute(82, "class", $"bit-aiasv-edt {Classes?.ErrorDetail}");
                    __builder.AddContent(83, errorDetail);
                    __builder.CloseElement();
                }
            }
        }

        // Closes the body column; the next call closes the root div opened at the start of the
        // render.
        __builder.CloseElement();

        __builder.CloseElement();
    }
}
