/*
 * Binds incoming parameters for the tool-approval component and draws its markup.
 * SetParametersAsync takes each known parameter by name, records it in __assignedParameters so
 * IsSetByMarkup can tell values given in this pass from cascaded ones, and resets the class or
 * style builder when Classes or Styles change. Any entries it does not recognise are handed on
 * through ParametersCache before the base runs with an empty view. BuildRenderTree then draws a
 * group element holding the message, an optional detail section and the reject, approve-always and
 * approve buttons, each wired to one of the component's decision handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;

namespace Bit.BlazorUI
{
    public partial class BitAiToolApproval
    {
        [DebuggerNonUserCode]
        [ExcludeFromCodeCoverage]
        public async override Task SetParametersAsync(ParameterView parameters)
        {
            // Clearing the set on every pass means IsSetByMarkup reflects only the parameters
            // supplied this time, so a value no longer given in markup stops counting as set.
            __assignedParameters.Clear();
            // Resetting this first means a pass with no cascade leaves it null, so OnParametersSet
            // does not apply a params object left over from an earlier pass.
            CascadingParameters = default;
            // Each matched entry is removed from this dictionary as it is consumed, so after the
            // loop it holds only names this class does not declare.
            var parametersDictionary = TakeParametersDictionary(parameters);
            foreach (var parameter in parametersDictionary)
            {
                // The switch compares keys with exact case; a key matching no case, including one
                // that differs only in letter case, stays in the dictionary for the base class.
                switch (parameter.Key)
                {
                    case "ApproveAlwaysText":
                        {
                            __assignedParameters.Add("ApproveAlwaysText");
                            var __value = (string?)parameter.Value;
                            ApproveAlwaysText = __value;
                            parametersDictionary.Remove(parameter.Key);
                            break;
                        }
                    case "ApproveText":
                        {
                            __assignedParameters.Add("ApproveText");
                            var __value = (string?)parameter.Value;
                            ApproveText = __value;
                            parametersDictionary.Remove(parameter.Key);
                            break;
                        }
                    case "Call":
                        {
                            __assignedParameters.Add("Call");
                            var __value = (BitAiToolCallPart)parameter.Value;
                            Call = __value;
                            parametersDictionary.Remove(parameter.Key);
                            break;
                        }
                    case "Classes":
                        {
                            __assignedParameters.Add("Classes");
                            var __value = (BitAiToolApprovalClassStyles?)parameter.Value;
                            // BitAiToolApprovalClassStyles does not override Equals, so this
                            // compares references: a new instance with identical values still
                            // resets the builder, while changing properties on the same instance
                            // does not.
                            var hasChanged = !EqualityComparer<BitAiToolApprovalClassStyles>.Default.Equals(Classes, __value);
                            Classes = __value;
                            if (hasChanged)
                            {
                                // The reset makes the class builder recompute its value, so the
                                // new Classes?.Root registered in RegisterCssClasses appears on
                                // the next render.
                                ClassBuilder.Reset();
                            }
                            parametersDictionary.Remove(parameter.Key);
                            break;
                        }
                    case "DetailTemplate":
                        {
                            __assignedParameters.Add("DetailTemplate");
                            var __value = (RenderFragment<BitAiToolCallPart>?)parameter.Value;
                            DetailTemplate = __value;
                            parametersDictionary.Remove(parameter.Key);
                            break;
                        }
                    case "OnDecision":
                        {
                            __assignedParameters.Add("OnDecision");
                            // A null value becomes the default EventCallback, which has no target,
                            // so invoking it in DecideAsync completes without calling anything.
                            var __value = (EventCallback<BitAiApprovalDecision>?)parameter.Value ?? default;
                            OnDecision = __value;
                            parametersDictionary.Remove(parameter.Key);
                            break;
                        }
                    case "RejectText":
                        {
                            __assignedParameters.Add("RejectText");
                            var __value = (string?)parameter.Value;
                            RejectText = __value;
                            parametersDictionary.Remove(parameter.Key);
                            break;
                        }
                    case "Session":
                        {
                            __assignedParameters.Add("Session");
                            var __value = (BitAiChatSession?)parameter.Value;
                            Session = __value;
                            parametersDictionary.Remove(parameter.Key);
                            break;
                        }
                    case "ShowApproveAlways":
                        {
                            __assignedParameters.Add("ShowApproveAlways");
                            // A null value yields false, the default for bool, not the true the
                            // property starts with.
                            var __value = parameter.Value == null ? default : (bool)parameter.Value;
                            ShowApproveAlways = __value;
                            parametersDictionary.Remove(parameter.Key);
                            break;
                        }
                    case "Styles":
                        {
                            __assignedParameters.Add("Styles");
                            var __value = (BitAiToolApprovalClassStyles?)parameter.Value;
                            // Same reference comparison as for Classes; a change resets the style
                            // builder so Styles?.Root is read again.
                            var hasChanged = !EqualityComparer<BitAiToolApprovalClassStyles>.Default.Equals(Styles, __value);
                            Styles = __value;
                            if (hasChanged)
                            {
                                StyleBuilder.Reset();
                            }
                            parametersDictionary.Remove(parameter.Key);
                            break;
                        }
                    case "CascadingParameters":
                        {
                            __assignedParameters.Add("CascadingParameters");
                            var __value = (BitAiToolApprovalParams?)parameter.Value;
                            CascadingParameters = __value;
                            parametersDictionary.Remove(parameter.Key);
                            break;
                        }
                }
            }
            // Leftover entries reach the base only through ParametersCache; the base is called
            // with an empty view so the assignments made in this loop are not bound a second time.
            ParametersCache = parametersDictionary;
            await base.SetParametersAsync(ParameterView.Empty);
        }

        /// <summary>
        /// A name counts as set by markup when this class recorded it in the latest pass, or when
        /// the base reports it for one of its own parameters.
        /// </summary>
        [DebuggerNonUserCode]
        [ExcludeFromCodeCoverage]
        private protected override bool IsSetByMarkup(string name) => __assignedParameters.Contains(name) || base.IsSetByMarkup(name);

        /// <summary>
        /// Exposes the cascaded params to the base under the shared interface; it is null whenever
        /// no cascade arrived in the current pass.
        /// </summary>
        [DebuggerNonUserCode]
        [ExcludeFromCodeCoverage]
        private protected override IBitComponentParams? CascadedParams => CascadingParameters;

        /// <summary>
        /// The sequence numbers are fixed so the renderer can match elements between renders; the
        /// two message branches use 12 and 13 so each keeps its own identity, and any added element
        /// needs new unique numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "role", "group");
            // The splatted attributes come before id, style, class, dir and aria-label, and in
            // Blazor a later attribute with the same name wins, so these explicit values override
            // any matching entries in DisabledAwareHtmlAttributes.
            __builder.AddMultipleAttributes(2, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<KeyValuePair<string, dynamic?>>>(DisabledAwareHtmlAttributes));
            __builder.AddAttribute(3, "id", _Id);
            __builder.AddAttribute(4, "style", StyleBuilder.Value);
            __builder.AddAttribute(5, "class", ClassBuilder.Value);
            // A null Dir gives a null value, and Blazor leaves a null attribute off the element.
            __builder.AddAttribute(6, "dir", Dir?.ToString().ToLower());
            // With no aria label resolved, the group is named with the same text used as the
            // default message below.
            __builder.AddAttribute(7, "aria-label", ResolveAriaLabel() ?? Strings.ApproveTool(_DisplayName));
            __builder.AddElementReferenceCapture(8, (__value) => RootElement = __value);
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "style", Styles?.Text);
            __builder.AddAttribute(11, "class", $"bit-aitap-txt {Classes?.Text}");
            var __primaryMessage = Call.ApprovalReason;
            // A null or empty ApprovalReason falls back to the default text built from
            // _DisplayName, which is Definition.DisplayName when present and ToolName otherwise.
            if (__primaryMessage is not null && __primaryMessage.Length > 0)
            {
                __builder.AddContent(12, __primaryMessage);
            }
            else
            {
                __builder.AddContent(13, Strings.ApproveTool(_DisplayName));
            }
            __builder.CloseElement();
            // Without a template the detail container is not rendered at all, not rendered empty.
            if (DetailTemplate is not null)
            {
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "style", Styles?.Detail);
                __builder.AddAttribute(16, "class", $"bit-aitap-dtl {Classes?.Detail}");
                // The template receives the call itself, so it can read the arguments to show, for
                // example, a diff or an amount.
                __builder.AddContent(17, DetailTemplate.Invoke(Call));
                __builder.CloseElement();
            }
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "style", Styles?.Actions);
            __builder.AddAttribute(20, "class", $"bit-aitap-act {Classes?.Actions}");
            __builder.OpenComponent<BitButton>(21);
            __builder.AddComponentParameter(22, "ButtonType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BitButtonType?>(BitButtonType.Button));
            __builder.AddComponentParameter(23, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BitVariant?>(BitVariant.Outline));
            __builder.AddComponentParameter(24, "Class", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>("bit-btn-dft-ter"));
            // The buttons are disabled along with the component, and DecideAsync also returns
            // early when Disabled, so a click that still arrives does nothing.
            __builder.AddComponentParameter(25, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Disabled));
            // The bool argument of the button's callback is ignored by the parameterless handler;
            // using this as the receiver makes the component re-render after the handler finishes.
            __builder.AddComponentParameter(26, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(EventCallback.Factory.Create<bool>(this, HandleOnReject)));
            __builder.AddComponentParameter(27, "Styles", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BitButtonClassStyles?>(Styles?.RejectButton));
            __builder.AddComponentParameter(28, "Classes", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BitButtonClassStyles?>(Classes?.RejectButton));
            __builder.AddAttribute(29, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddContent(30, RejectText ?? Strings.Reject);
            }
            ));
            __builder.CloseComponent();
            // The approve-always button appears only when ShowApproveAlways is true and the call's
            // AllowApproveAlways is true; either false hides it.
            if (_ShowApproveAlways)
            {
                __builder.OpenComponent<BitButton>(31);
                __builder.AddComponentParameter(32, "ButtonType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BitButtonType?>(BitButtonType.Button));
                __builder.AddComponentParameter(33, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BitVariant?>(BitVariant.Outline));
                __builder.AddComponentParameter(34, "Class", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>("bit-btn-dft-ter"));
                __builder.AddComponentParameter(35, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Disabled));
                __builder.AddComponentParameter(36, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(EventCallback.Factory.Create<bool>(this, HandleOnApproveAlways)));
                __builder.AddComponentParameter(37, "Styles", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BitButtonClassStyles?>(Styles?.ApproveAlwaysButton));
                __builder.AddComponentParameter(38, "Classes", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BitButtonClassStyles?>(Classes?.ApproveAlwaysButton));
                __builder.AddAttribute(39, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.AddContent(40, ApproveAlwaysText ?? Strings.ApproveAlways);
                }
                ));
                __builder.CloseComponent();
            }
            __builder.OpenComponent<BitButton>(41);
            __builder.AddComponentParameter(42, "ButtonType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BitButtonType?>(BitButtonType.Button));
            // Only a destructive call, as set in _isDestructive by OnParametersSet from the
            // definition's Risk, gives the approve button the error class; otherwise no class is
            // passed.
            __builder.AddComponentParameter(43, "Class", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(_isDestructive ? "bit-btn-dft-err" : null));
            __builder.AddComponentParameter(44, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Disabled));
            __builder.AddComponentParameter(45, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(EventCallback.Factory.Create<bool>(this, HandleOnApprove)));
            __builder.AddComponentParameter(46, "Styles", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BitButtonClassStyles?>(Styles?.ApproveButton));
            __builder.AddComponentParameter(47, "Classes", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BitButtonClassStyles?>(Classes?.ApproveButton));
            __builder.AddAttribute(48, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddContent(49, ApproveText ?? Strings.Approve);
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        /// <summary>
        /// Holds the parameter names assigned in the current pass only, since SetParametersAsync
        /// clears it on entry.
        /// </summary>
        private readonly HashSet<string?> __assignedParameters = new();
    }
}
