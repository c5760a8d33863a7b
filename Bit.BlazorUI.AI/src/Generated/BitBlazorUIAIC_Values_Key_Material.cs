/*
 * Converts text-field and toggle-button class-style objects into snapshot values through
 * BitParamsSnapshot. Both Take methods follow the same steps: null yields null, a derived runtime
 * type goes to the general BitParamsSnapshot.Of, a depth of 16 or more returns the instance
 * itself, and otherwise BitParamsSnapshot.Object receives the exact type and each style property
 * in a fixed order.
 */
namespace Bit.BlazorUI.Generated
{
    using Bit.BlazorUI;

    internal static class TextFieldClassStylesSnapshot
    {
        public static object? Take(BitTextFieldClassStyles? value, int depth)
        {
            if (value is null) return null;
            // The exact-type check sends a subclass, whose extra members this fixed property list
            // would skip, through the general path instead.
            if (value.GetType() != typeof(BitTextFieldClassStyles)) return BitParamsSnapshot.Of(value, depth);
            // At depth 16 or more the object itself is returned rather than a property snapshot,
            // so recursion stops here.
            if (depth >= 16) return value;
            return BitParamsSnapshot.Object(typeof(BitTextFieldClassStyles), value.Root, value.Focused, value.InputWrapper, value.Label, value.FieldGroup, value.PrefixContainer, value.Prefix, value.Input, value.Loading, value.Spinner, value.RevealPassword, value.RevealPasswordIconContainer, value.RevealPasswordIcon, value.ClearButton, value.ClearButtonIcon, value.Icon, value.IconButton, value.SuffixContainer, value.Suffix, value.ErrorMessageContainer, value.ErrorMessage, value.Footer, value.DescriptionContainer, value.Description, value.Count, value.GhostTextWrapper, value.GhostTextOverlay);
        }
    }

    internal static class ToggleButtonClassStylesSnapshot
    {
        public static object? Take(BitToggleButtonClassStyles? value, int depth)
        {
            if (value is null) return null;
            if (value.GetType() != typeof(BitToggleButtonClassStyles)) return BitParamsSnapshot.Of(value, depth);
            if (depth >= 16) return value;
            return BitParamsSnapshot.Object(typeof(BitToggleButtonClassStyles), value.Root, value.CheckMark, value.Icon, value.Checked, value.HiddenContent, value.LoadingContainer, value.LoadingLabel, value.Spinner, value.Text);
        }
    }
}
