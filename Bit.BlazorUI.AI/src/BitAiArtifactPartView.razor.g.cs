#nullable enable
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BlazorUI
{
    public partial class BitAiArtifactPartView : BitAiComponentBase
    {
        private readonly System.Collections.Generic.HashSet<string> __assignedParameters = new System.Collections.Generic.HashSet<string>();

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage()]
        public override async global::System.Threading.Tasks.Task SetParametersAsync(global::Microsoft.AspNetCore.Components.ParameterView parameters)
        {
            __assignedParameters.Clear();
            this.CascadingParameters = default;
            var dictionary = TakeParametersDictionary(parameters);
            foreach (var item in dictionary)
            {
                switch (item.Key)
                {
                    case nameof(global::Bit.BlazorUI.BitAiArtifactPartView.Conversation):
                        __assignedParameters.Add(nameof(global::Bit.BlazorUI.BitAiArtifactPartView.Conversation));
                        global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(this.Conversation = (global::Bit.BlazorUI.BitAiConversation?)item.Value);
                        dictionary.Remove(item.Key);
                        break;
                    case nameof(global::Bit.BlazorUI.BitAiArtifactPartView.Part):
                        __assignedParameters.Add(nameof(global::Bit.BlazorUI.BitAiArtifactPartView.Part));
                        global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(this.Part = (global::Bit.BlazorUI.BitAiArtifactPart?)item.Value);
                        dictionary.Remove(item.Key);
                        break;
                    case nameof(global::Bit.BlazorUI.BitAiArtifactPartView.Classes):
                        __assignedParameters.Add(nameof(global::Bit.BlazorUI.BitAiArtifactPartView.Classes));
                        var __Classes = (global::Bit.BlazorUI.BitAiArtifactPartViewClassStyles?)item.Value;
                        var __Classes_hasChanged = !global::System.Collections.Generic.EqualityComparer<global::Bit.BlazorUI.BitAiArtifactPartViewClassStyles?>.Default.Equals(this.Classes, __Classes);
                        global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(this.Classes = __Classes);
                        if (__Classes_hasChanged)
                        {
                            ClassBuilder.Reset();
                        }
                        dictionary.Remove(item.Key);
                        break;
                    case nameof(global::Bit.BlazorUI.BitAiArtifactPartView.Styles):
                        __assignedParameters.Add(nameof(global::Bit.BlazorUI.BitAiArtifactPartView.Styles));
                        var __Styles = (global::Bit.BlazorUI.BitAiArtifactPartViewClassStyles?)item.Value;
                        var __Styles_hasChanged = !global::System.Collections.Generic.EqualityComparer<global::Bit.BlazorUI.BitAiArtifactPartViewClassStyles?>.Default.Equals(this.Styles, __Styles);
                        global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(this.Styles = __Styles);
                        if (__Styles_hasChanged)
                        {
                            StyleBuilder.Reset();
                        }
                        dictionary.Remove(item.Key);
                        break;
                    case nameof(global::Bit.BlazorUI.BitAiArtifactPartView.CascadingParameters):
                        __assignedParameters.Add(nameof(global::Bit.BlazorUI.BitAiArtifactPartView.CascadingParameters));
                        global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(this.CascadingParameters = (global::Bit.BlazorUI.BitAiArtifactPartViewParams?)item.Value);
                        dictionary.Remove(item.Key);
                        break;
                    default:
                        break;
                }
            }
            ParametersCache = dictionary;
            await base.SetParametersAsync(global::Microsoft.AspNetCore.Components.ParameterView.Empty);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage()]
        private protected override bool IsSetByMarkup(string name)
        {
            return __assignedParameters.Contains(name) || base.IsSetByMarkup(name);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage()]
        private protected override IBitComponentParams CascadedParams => CascadingParameters!;

        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddMultipleAttributes(1, HtmlAttributes);
            __builder.AddAttribute(2, "id", _Id);
            __builder.AddAttribute(3, "style", StyleBuilder.Value);
            __builder.AddAttribute(4, "class", ClassBuilder.Value);
            __builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
            __builder.AddElementReferenceCapture(6, (__value) => RootElement = __value);
            if (_artifact is not null)
            {
                __builder.OpenComponent<global::Bit.BlazorUI.BitAiArtifactView>(7);
                __builder.AddComponentParameter(8, nameof(global::Bit.BlazorUI.BitAiArtifactView.Artifact), _artifact);
                __builder.AddComponentParameter(9, nameof(global::Bit.BlazorUI.BitAiArtifactView.InitialVersion), Part!.ArtifactVersion);
                __builder.AddComponentParameter(10, nameof(global::Bit.BlazorUI.BitAiArtifactView.Classes), Classes?.ArtifactView);
                __builder.AddComponentParameter(11, nameof(global::Bit.BlazorUI.BitAiArtifactView.Styles), Styles?.ArtifactView);
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenComponent<global::Bit.BlazorUI.BitTag>(12);
                __builder.AddComponentParameter(13, nameof(global::Bit.BlazorUI.BitTag.Text), Strings.Artifact);
                __builder.AddComponentParameter(14, nameof(global::Bit.BlazorUI.BitTag.Title), Part!.ArtifactId);
                __builder.AddComponentParameter(15, nameof(global::Bit.BlazorUI.BitTag.IconName), "MapLayers");
                __builder.AddComponentParameter(16, nameof(global::Bit.BlazorUI.BitTag.Variant), (BitVariant?)BitVariant.Outline);
                __builder.AddComponentParameter(17, nameof(global::Bit.BlazorUI.BitTag.Size), (BitSize?)BitSize.Small);
                __builder.AddComponentParameter(18, nameof(global::Bit.BlazorUI.BitTag.Class), "bit-aiapv-plh bit-tag-dft-ter");
                __builder.AddComponentParameter(19, nameof(global::Bit.BlazorUI.BitTag.Classes), _PlaceholderClasses);
                __builder.AddComponentParameter(20, nameof(global::Bit.BlazorUI.BitTag.Styles), Styles?.Placeholder);
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }
    }
}
