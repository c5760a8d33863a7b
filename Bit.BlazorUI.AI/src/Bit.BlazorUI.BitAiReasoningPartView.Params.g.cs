using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Bit.BlazorUI.Generated;

namespace Bit.BlazorUI
{
    public partial class BitAiReasoningPartViewParams : BitComponentBaseParams, IBitComponentParams, IBitGeneratedParams
    {
        public BitAiReasoningPartViewParams()
        {
        }

        public string Name => ParamName;

        public BitAiReasoningPartViewClassStyles? Classes { get; set; }
        public BitAiReasoningPartViewClassStyles? Styles { get; set; }

        public void UpdateParameters(BitAiReasoningPartView? bitAiReasoningPartView)
        {
            if (bitAiReasoningPartView == null) return;

            base.UpdateBaseParameters(bitAiReasoningPartView);

            if (Classes != null) bitAiReasoningPartView!.TakeFromCascade(name: nameof(Classes), Classes, r => r.Classes, (r, v) => r.Classes = v);
            if (Styles != null) bitAiReasoningPartView!.TakeFromCascade(name: nameof(Styles), Styles, r => r.Styles, (r, v) => r.Styles = v);
        }

        object? IBitGeneratedParams.TakeSnapshot()
        {
            if (GetType() != typeof(BitAiReasoningPartViewParams)) return null;

            return BitParamsSnapshot.Object(typeof(BitAiReasoningPartViewParams),
                CascadeSnapshot.Take(Classes, 1),
                CascadeSnapshot.Take(Styles, 1),
                AriaLabel,
                Class,
                Dir,
                Disabled,
                ForceAnimation,
                BitParamsSnapshot.Of(HtmlAttributes, 1),
                Id,
                Style,
                TabIndex,
                Visibility
            );
        }

        IBitComponentParams? IBitGeneratedParams.MergeOver(IBitComponentParams basis)
        {
            if (GetType() != typeof(BitAiReasoningPartViewParams)) return null;

            var b = basis as BitAiReasoningPartViewParams;
            if (b != null && b.GetType() != typeof(BitAiReasoningPartViewParams)) b = null;

            return new BitAiReasoningPartViewParams
            {
                Classes = Classes ?? b?.Classes,
                Styles = Styles ?? b?.Styles,
                AriaLabel = AriaLabel ?? b?.AriaLabel,
                Class = Class ?? b?.Class,
                Dir = Dir ?? b?.Dir,
                Disabled = Disabled ?? b?.Disabled,
                ForceAnimation = ForceAnimation ?? b?.ForceAnimation,
                HtmlAttributes = BitParamsSnapshot.MergeAttributes(HtmlAttributes, b?.HtmlAttributes),
                Id = Id ?? b?.Id,
                Style = Style ?? b?.Style,
                TabIndex = TabIndex ?? b?.TabIndex,
                Visibility = Visibility ?? b?.Visibility,
            };
        }
    }
}
