/*
 * Lets the params object be captured and layered. TakeSnapshot records every value of this type
 * and its base in a fixed order, and MergeOver builds a new params object in which each property
 * set here wins and each null one takes the value from a basis. Both return null when called on a
 * subclass instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;

namespace Bit.BlazorUI
{
    public partial class BitAiToolApprovalParams
    {
        object? global::Bit.BlazorUI.IBitGeneratedParams.TakeSnapshot()
        {
            // A subclass instance returns null, so its extra properties are never captured by a
            // list that covers only this type's properties.
            if (GetType() != typeof(BitAiToolApprovalParams)) return null;
            // The order is fixed, this type's seven properties then the ten base ones, so two
            // snapshots line up position by position.
            return BitParamsSnapshot.Object(typeof(global::Bit.BlazorUI.BitAiToolApprovalParams),
                ApproveAlwaysText,
                ApproveText,
                Bit.BlazorUI.Generated.ParamSnapshotHelper.Take(Classes, 1),
                DetailTemplate,
                RejectText,
                ShowApproveAlways,
                Bit.BlazorUI.Generated.ParamSnapshotHelper.Take(Styles, 1),
                AriaLabel,
                Class,
                Dir,
                Disabled,
                ForceAnimation,
                BitParamsSnapshot.Of(HtmlAttributes, 1),
                Id,
                Style,
                TabIndex,
                Visibility);
        }

        /// <summary>
        /// Each property uses ?? so only null is replaced: with ApproveText null here and "OK" in
        /// the basis the result is "OK", while ShowApproveAlways false here and true in the basis
        /// stays false.
        /// </summary>
        IBitComponentParams? global::Bit.BlazorUI.IBitGeneratedParams.MergeOver(IBitComponentParams? basis)
        {
            if (GetType() != typeof(BitAiToolApprovalParams)) return null;
            var __basis = basis as BitAiToolApprovalParams;
            // A basis of a derived type is treated as absent, so the result then copies only this
            // object's values.
            if (__basis is not null && __basis.GetType() != typeof(BitAiToolApprovalParams)) __basis = null;
            // The result is a fresh object, so neither this object nor the basis is changed by the
            // merge.
            var __result = new BitAiToolApprovalParams();
            __result.ApproveAlwaysText = ApproveAlwaysText ?? __basis?.ApproveAlwaysText;
            __result.ApproveText = ApproveText ?? __basis?.ApproveText;
            __result.Classes = Classes ?? __basis?.Classes;
            __result.DetailTemplate = DetailTemplate ?? __basis?.DetailTemplate;
            __result.RejectText = RejectText ?? __basis?.RejectText;
            __result.ShowApproveAlways = ShowApproveAlways ?? __basis?.ShowApproveAlways;
            __result.Styles = Styles ?? __basis?.Styles;
            __result.AriaLabel = AriaLabel ?? __basis?.AriaLabel;
            __result.Class = Class ?? __basis?.Class;
            __result.Dir = Dir ?? __basis?.Dir;
            __result.Disabled = Disabled ?? __basis?.Disabled;
            __result.ForceAnimation = ForceAnimation ?? __basis?.ForceAnimation;
            // HtmlAttributes is combined with MergeAttributes, not chosen whole by ??, so entries
            // from both sides can reach the result.
            __result.HtmlAttributes = (Dictionary<string, object>)BitParamsSnapshot.MergeAttributes(HtmlAttributes, __basis?.HtmlAttributes);
            __result.Id = Id ?? __basis?.Id;
            __result.Style = Style ?? __basis?.Style;
            __result.TabIndex = TabIndex ?? __basis?.TabIndex;
            __result.Visibility = Visibility ?? __basis?.Visibility;
            return __result;
        }
    }
}
