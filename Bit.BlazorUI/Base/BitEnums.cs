/*
 * Holds the enums and constants the components share. Components turn most members into CSS class
 * suffixes by lowering their names, so renaming a member changes the class that is rendered. For
 * example, BitSize.Large becomes "large".
 */
namespace Bit.BlazorUI;

public enum BitDir { Ltr, Rtl, Auto }

/// <summary>
/// BitBaseComponent renders Hidden as "visibility:hidden" and Collapsed as "display:none", and adds
/// no style for Visible.
/// </summary>
public enum BitVisibility { Visible, Hidden, Collapsed }

public enum BitTypography { H1, H2, H3, H4, H5, H6, Subtitle1, Subtitle2, Body1, Body2, Caption, Caption1, Caption2, Inherit }

public enum BitVariant { Fill, Outline, Text, Subtle }

public enum BitColor
{
    Primary, Info, Success, Warning, SevereWarning, Error,
    PrimaryBackground, SecondaryBackground, TertiaryBackground,
    SecondaryForeground, TertiaryForeground
}

public enum BitColorKind { Primary, Secondary, Tertiary, Transparent }

public enum BitSize { Small, Medium, Large }

public enum BitAlignment { Start, End, Center, SpaceBetween, Stretch }

public enum BitFontWeight { Normal, Medium, SemiBold }

public enum BitButtonType { Button, Submit, Reset }

public enum BitPlacement { Start, End, Top, Bottom }

public enum BitPosition { BottomCenter, BottomEnd }

public enum BitShape { Rectangle, Circular }

public enum BitImageFit { CenterContain, CenterCover }

public enum BitInputMode { Text, Url }

public enum BitInputType { Text, Url }

public enum BitSpinButtonMode { Compact, Inline }

public enum BitPivotOverflowBehavior { None, Scroll }

public enum BitScreenQuery { LtSm, LtMd }

public enum BitPersonaPresence { None, Offline, Online }

public enum BitChartType { Doughnut }

public enum BitResourceTimelineRendererType { Html, Canvas }

/// <summary>
/// These are bit flags, so values combine. For example, NoOpener | NoReferrer has the value 3.
/// </summary>
[Flags]
public enum BitLinkRels { None = 0, NoOpener = 1, NoReferrer = 2 }

public static class BitPersonaSize
{
    public const string Size32 = "size32";
    public const string Size48 = "size48";
}
