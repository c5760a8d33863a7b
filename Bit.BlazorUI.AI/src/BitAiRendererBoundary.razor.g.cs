using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.BlazorUI
{
    public class BitAiRendererBoundary : BitAiComponentBase
    {
        private readonly HashSet<string> __assignedParameters = [];

        [DebuggerNonUserCode]
        [ExcludeFromCodeCoverage]
        public override async Task SetParametersAsync(ParameterView parameters)
        {
            __assignedParameters.Clear();
            CascadingParameters = null;

            Dictionary<string, object?> parametersDictionary = base.TakeParametersDictionary(parameters);

            foreach (var item in parametersDictionary)
            {
                switch (item.Key)
                {
                    case "ChildContent":
                        __assignedParameters.Add("ChildContent");
                        RenderFragment childContent = (RenderFragment)item.Value!;
                        ChildContent = childContent;
                        parametersDictionary.Remove(item.Key);
                        break;

                    case "Classes":
                        __assignedParameters.Add("Classes");
                        BitAiRendererBoundaryClassStyles? classes = (BitAiRendererBoundaryClassStyles?)item.Value;

                        bool classesSet = !System.Collections.Generic.EqualityComparer<BitAiRendererBoundaryClassStyles?>.Default.Equals(Classes, classes);

                        Classes = classes;

                        if (classesSet)
                        {
                            ClassBuilder.Reset();
                        }

                        parametersDictionary.Remove(item.Key);
                        break;

                    case "Label":
                        __assignedParameters.Add("Label");
                        string? label = (string?)item.Value!;
                        Label = label;
                        parametersDictionary.Remove(item.Key);
                        break;

                    case "Styles":
                        __assignedParameters.Add("Styles");
                        BitAiRendererBoundaryClassStyles? styles = (BitAiRendererBoundaryClassStyles?)item.Value;

                        bool stylesSet = !System.Collections.Generic.EqualityComparer<BitAiRendererBoundaryClassStyles?>.Default.Equals(Styles, styles);

                        Styles = styles;

                        if (stylesSet)
                        {
                            StyleBuilder.Reset();
                        }

                        parametersDictionary.Remove(item.Key);
                        break;

                    case "CascadingParameters":
                        __assignedParameters.Add("CascadingParameters");
                        BitAiRendererBoundaryParams? cascadingParameters = (BitAiRendererBoundaryParams?)item.Value;
                        CascadingParameters = cascadingParameters;
                        parametersDictionary.Remove(item.Key);
                        break;
                }
            }

            ParametersCache = parametersDictionary;

            await base.SetParametersAsync(ParameterView.Empty);
        }

        [DebuggerNonUserCode]
        [ExcludeFromCodeCoverage]
        private protected override bool IsSetByMarkup(string name) => __assignedParameters.Contains(name) || base.IsSetByMarkup(name);

        [DebuggerNonUserCode]
        [ExcludeFromCodeCoverage]
        private protected override IBitComponentParams CascadedParams => CascadingParameters!;

        [CascadingParameter(Name = "BitParams.BitAiRendererBoundary")]
        public BitAiRendererBoundaryParams? CascadingParameters { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }
        [Parameter, ResetClassBuilder] public BitAiRendererBoundaryClassStyles? Classes { get; set; }
        [Parameter] public string? Label { get; set; }
        [Parameter, ResetStyleBuilder] public BitAiRendererBoundaryClassStyles? Styles { get; set; }

        private int _generation;
        private BitAiRendererErrorBoundary? _boundary;

        protected override string RootElementClass => "bit-airbd";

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
            CascadingParameters?.UpdateParameters(this);

            if (_boundary?.HasFailed == true)
            {
                _generation++;
            }

            base.OnParametersSet();
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.AddContent(0, RenderBoundary());
        }

        private RenderFragment RenderBoundary()
            => __builder =>
    {
        __builder.OpenComponent<BitAiRendererErrorBoundary>(0);
        __builder.SetKey(_generation);
        __builder.AddComponentParameter(1, "ChildContent", ChildContent);
        __builder.AddComponentParameter(2, "ErrorContent", (RenderFragment<Exception>)RenderNotice);
        __builder.AddComponentReferenceCapture(3, boundary => _boundary = (BitAiRendererErrorBoundary)boundary);
        __builder.CloseComponent();
    };

        private RenderFragment RenderNotice(Exception exception)
            => __builder =>
    {
        __builder.OpenElement(1, "span");
        __builder.AddMultipleAttributes(2, HtmlAttributes);
        __builder.AddAttribute(3, "id", _Id);
        __builder.AddAttribute(4, "style", StyleBuilder.Value);
        __builder.AddAttribute(5, "class", ClassBuilder.Value);
        __builder.AddAttribute(6, "dir", Dir?.ToString().ToLower());
        __builder.AddElementReferenceCapture(7, __value => RootElement = __value);
        __builder.OpenComponent<BitTag>(8);
        __builder.AddComponentParameter(9, "IconName", "Warning");
        __builder.AddComponentParameter(10, "Text", Label ?? Strings.RenderFailed);
        __builder.AddComponentParameter(11, "Title", exception.Message);
        __builder.AddComponentParameter(12, "Color", (BitColor?)BitColor.Error);
        __builder.AddComponentParameter(13, "Variant", (BitVariant?)BitVariant.Outline);
        __builder.AddComponentParameter(14, "Styles", Styles?.Notice);
        __builder.AddComponentParameter(15, "Classes", Classes?.Notice);
        __builder.CloseComponent();
        __builder.CloseElement();
    };
    }
}
