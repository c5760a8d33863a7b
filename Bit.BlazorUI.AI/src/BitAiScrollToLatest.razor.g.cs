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
    public class BitAiScrollToLatest : BitAiComponentBase
    {
        private readonly HashSet<string> __assignedParameters = [];

        private BitAiIconClassesCache<BitButtonClassStyles> _buttonClasses;

        [CascadingParameter(Name = "BitParams.BitAiScrollToLatest")]
        public BitAiScrollToLatestParams? CascadingParameters { get; set; }
        [Parameter, ResetClassBuilder] public BitAiScrollToLatestClassStyles? Classes { get; set; }
        [Parameter] public string? Label { get; set; }
        [Parameter] public EventCallback OnClick { get; set; }
        [Parameter, ResetStyleBuilder] public BitAiScrollToLatestClassStyles? Styles { get; set; }
        [Parameter] public bool Visible { get; set; }

        protected override string RootElementClass => "bit-aistl";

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

            base.OnParametersSet();
        }

        private BitButtonClassStyles? _ButtonClasses
            => _buttonClasses.Get("bit-icon-ai bit-icon-ai--Down", Classes?.Button, BitAiIconClasses.With);

        private async Task HandleOnClick()
        {
            if (Disabled) return;

            await OnClick.InvokeAsync();
        }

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
                    case "Classes":
                        __assignedParameters.Add("Classes");
                        BitAiScrollToLatestClassStyles? classes = (BitAiScrollToLatestClassStyles?)item.Value;

                        bool classesSet = !System.Collections.Generic.EqualityComparer<BitAiScrollToLatestClassStyles?>.Default.Equals(Classes, classes);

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

                    case "OnClick":
                        __assignedParameters.Add("OnClick");
                        EventCallback onClick = item.Value is not null ? (EventCallback)item.Value : default;
                        OnClick = onClick;
                        parametersDictionary.Remove(item.Key);
                        break;

                    case "Styles":
                        __assignedParameters.Add("Styles");
                        BitAiScrollToLatestClassStyles? styles = (BitAiScrollToLatestClassStyles?)item.Value;

                        bool stylesSet = !System.Collections.Generic.EqualityComparer<BitAiScrollToLatestClassStyles?>.Default.Equals(Styles, styles);

                        Styles = styles;

                        if (stylesSet)
                        {
                            StyleBuilder.Reset();
                        }

                        parametersDictionary.Remove(item.Key);
                        break;

                    case "Visible":
                        __assignedParameters.Add("Visible");
                        bool visible = item.Value is not null ? (bool)item.Value : false;
                        Visible = visible;
                        parametersDictionary.Remove(item.Key);
                        break;

                    case "CascadingParameters":
                        __assignedParameters.Add("CascadingParameters");
                        BitAiScrollToLatestParams? cascadingParameters = (BitAiScrollToLatestParams?)item.Value;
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

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (Visible)
            {
                __builder.OpenElement(0, "div");
                __builder.AddMultipleAttributes(1, DisabledAwareHtmlAttributes);
                __builder.AddAttribute(2, "id", _Id);
                __builder.AddAttribute(3, "style", StyleBuilder.Value);
                __builder.AddAttribute(4, "class", ClassBuilder.Value);
                __builder.AddAttribute(5, "dir", Dir?.ToString().ToLower());
                __builder.AddElementReferenceCapture(6, __value => RootElement = __value);
                __builder.OpenComponent<BitButton>(7);
                __builder.AddComponentParameter(8, "IconName", "Down");
                __builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<bool>(this, HandleOnClick));
                __builder.AddComponentParameter(10, "Disabled", Disabled);
                __builder.AddComponentParameter(11, "Rounded", true);
                __builder.AddComponentParameter(12, "Class", "bit-btn-dft-pbg");
                __builder.AddComponentParameter(13, "Styles", Styles?.Button);
                __builder.AddComponentParameter(14, "Classes", _ButtonClasses);
                __builder.AddAttribute(15, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(16, Label ?? Strings.ScrollToLatest);
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
        }
    }
}
