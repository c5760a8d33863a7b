/*
 * Renders a disclosure: a header button flips Expanded, raises ExpandedChanged, and shows or hides
 * a content region. The button and the region point at each other through ids built from the root
 * id. BitAccordionList cascades a settings record holding its heading level and classes. Each
 * BitAccordionListOption reads that record, keeps its own expanded flag, and renders one
 * BitAccordion bound to that flag.
 */
namespace Bit.BlazorUI;

/// <summary>A header button that shows or hides its content (a disclosure).</summary>
public class BitAccordion : BitComponentBase
{
    [Parameter] public RenderFragment? Actions { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitAccordionClassStyles? Classes { get; set; }
    [Parameter] public string? Description { get; set; }
    /// <summary>
    /// The component toggles this value itself on click. A parent that does not bind
    /// ExpandedChanged can set it back on its next render, because the parameter set overwrites the
    /// toggled value.
    /// </summary>
    [Parameter] public bool Expanded { get; set; }
    [Parameter] public EventCallback<bool> ExpandedChanged { get; set; }
    [Parameter] public BitPlacement? ExpanderIconPlacement { get; set; }
    /// <summary>
    /// Only values from 1 to 6 choose a heading element. Any other value, or null, falls back to a
    /// div (see the heading element below).
    /// </summary>
    [Parameter] public int? HeadingLevel { get; set; }
    /// <summary>Keeps the collapsed content in the page as hidden="until-found", so the browser's find can reveal it.</summary>
    [Parameter] public bool HiddenUntilFound { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public bool NoContentRegion { get; set; }
    [Parameter] public BitAccordionClassStyles? Styles { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public RenderFragment? TitleTemplate { get; set; }
    /// <summary>
    /// When true, collapsed content is removed from the render tree, so its child state is lost.
    /// When false, the content stays rendered and is only marked hidden.
    /// </summary>
    [Parameter] public bool UnmountOnCollapse { get; set; }

    protected override string RootElementClass => "bit-acd";

    protected override void RegisterCssClasses()
    {
        // The provider is evaluated on every read of ClassBuilder.Value, so a toggle changes the
        // class without resetting the builder.
        ClassBuilder.Register(() => Classes?.Root).Register(() => Expanded ? Join("bit-acd-exp", Classes?.Expanded) : null);
    }

    protected override void RegisterCssStyles() => StyleBuilder.Register(() => Styles?.Root);

    /// <summary>
    /// This guard keeps callers from toggling a disabled accordion even though the button also gets
    /// the disabled attribute. The value is flipped before the callback runs, so handlers see the
    /// new state.
    /// </summary>
    private async Task HandleOnClick()
    {
        if (Disabled) return;

        Expanded = !Expanded;
        await ExpandedChanged.InvokeAsync(Expanded);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // aria-controls and aria-labelledby use these ids. With no Id set, _Id is a generated
        // "bit{n}", so for n = 5 these become "bit5-content" and "bit5-header".
        var contentId = $"{_Id}-content";
        var headerId = $"{_Id}-header";
        // OpenRoot uses sequence numbers 0 to 6, so this method continues from 8.
        OpenRoot(builder);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", Join("bit-acd-hdw", Classes?.HeaderWrapper));
        // For example, HeadingLevel 3 gives "h3", while 7 or null gives "div".
        builder.OpenElement(10, HeadingLevel is >= 1 and <= 6 ? $"h{HeadingLevel}" : "div");
        builder.AddAttribute(11, "class", Join("bit-acd-hdg", Classes?.Heading));
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "id", headerId);
        // Join drops the null entries, so the default placement yields "bit-acd-hdr" plus any
        // custom class.
        builder.AddAttribute(15, "class", Join("bit-acd-hdr", ExpanderIconPlacement == BitPlacement.End ? "bit-acd-ien" : null, Classes?.Header));
        builder.AddAttribute(16, "style", Styles?.Header);
        builder.AddAttribute(17, "aria-expanded", Expanded ? "true" : "false");
        builder.AddAttribute(18, "aria-controls", contentId);
        builder.AddAttribute(19, "disabled", Disabled);
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create(this, HandleOnClick));
        // AddIcon uses four sequence numbers (21 to 24), so the next icon starts at 25 and the
        // span starts at 29. AddIcon renders nothing when IconName is empty.
        AddIcon(builder, 21, Expanded ? BitIconName.ChevronUp : BitIconName.ChevronDown, Join("bit-acd-eic", Classes?.ExpanderIcon));
        AddIcon(builder, 25, IconName, Classes?.Icon);
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", Join("bit-acd-hcn", Classes?.HeaderContent));
        // A title template fully replaces the plain title span.
        if (TitleTemplate is not null) builder.AddContent(31, TitleTemplate);
        else
        {
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", Join("bit-acd-ttl", Classes?.Title));
            builder.AddContent(34, Title);
            builder.CloseElement();
        }
        if (Description is not null)
        {
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", Join("bit-acd-dsc", Classes?.Description));
            builder.AddContent(37, Description);
            builder.CloseElement();
        }
        // These three closes end, in order, the header content span, the button and the heading
        // element.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        if (Actions is not null)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", Join("bit-acd-act", Classes?.Actions));
            builder.AddContent(40, Actions);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The content renders while it is expanded, or while collapsed when UnmountOnCollapse is
        // off.
        if (Expanded || UnmountOnCollapse is false)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "id", contentId);
            builder.AddAttribute(43, "class", Join("bit-acd-cnt", Classes?.ContentContainer));
            builder.AddAttribute(44, "style", Styles?.ContentContainer);
            // A region role without a label would be unnamed, so the header id is always added
            // alongside the role.
            if (NoContentRegion is false)
            {
                builder.AddAttribute(45, "role", "region");
                builder.AddAttribute(46, "aria-labelledby", headerId);
            }
            // The cast lets one expression carry both types. The string renders as
            // hidden="until-found", and the boolean true renders a bare hidden attribute.
            if (Expanded is false) builder.AddAttribute(47, "hidden", HiddenUntilFound ? "until-found" : (object)true);
            builder.AddContent(48, ChildContent);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

/// <summary>
/// Holds per-part CSS values. The same type serves both Classes and Styles; BuildRenderTree reads
/// only Root, Header and ContentContainer from Styles.
/// </summary>
public class BitAccordionClassStyles
{
    public string? Root { get; set; }
    public string? Expanded { get; set; }
    public string? HeaderWrapper { get; set; }
    public string? Heading { get; set; }
    public string? Header { get; set; }
    public string? Icon { get; set; }
    public string? HeaderContent { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? ExpanderIconWrapper { get; set; }
    public string? ExpanderIcon { get; set; }
    public string? ExpandedIcon { get; set; }
    public string? Spinner { get; set; }
    public string? Actions { get; set; }
    public string? ContentContainer { get; set; }
    public string? ContentWrapper { get; set; }
    public string? Content { get; set; }
}

/// <summary>A list of accordions given as <see cref="BitAccordionListOption"/> children.</summary>
public class BitAccordionList<TItem> : BitComponentBase where TItem : class
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public BitAccordionListClassStyles? Classes { get; set; }
    [Parameter] public int? HeadingLevel { get; set; }
    [Parameter] public bool Joined { get; set; }
    [Parameter] public BitSize? Size { get; set; }

    protected override string RootElementClass => "bit-acl";

    protected override void RegisterCssClasses()
    {
        // For example, Size Large with Joined set adds "bit-acl-jnd bit-acl-large".
        ClassBuilder.Register(() => Classes?.Root)
                    .Register(() => Joined ? "bit-acl-jnd" : null)
                    .Register(() => Size is { } s ? $"bit-acl-{Lower(s)}" : null);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenRoot(builder);
        // Options read the heading level and classes from this cascaded record rather than from
        // parameters of their own.
        builder.OpenComponent<CascadingValue<BitAccordionListSettings>>(8);
        builder.AddComponentParameter(9, "Value", new BitAccordionListSettings(HeadingLevel, Classes));
        builder.AddComponentParameter(10, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.CloseElement();
    }
}

/// <summary>What a <see cref="BitAccordionList{TItem}"/> gives its options.</summary>
public sealed record BitAccordionListSettings(int? HeadingLevel, BitAccordionListClassStyles? Classes);

/// <summary>One item of a <see cref="BitAccordionList{TItem}"/>.</summary>
public class BitAccordionListOption : ComponentBase
{
    /// <summary>
    /// Each option keeps its own expanded state. It starts collapsed, and the child accordion's
    /// callback updates it.
    /// </summary>
    private bool _expanded;

    [CascadingParameter] public BitAccordionListSettings? List { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Key { get; set; }
    [Parameter] public string? Title { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BitAccordion>(0);
        // The key keeps each accordion instance, and its rendered state, matched to its option
        // when the options are reordered.
        builder.SetKey(Key);
        builder.AddComponentParameter(1, nameof(BitAccordion.Title), Title);
        builder.AddComponentParameter(2, nameof(BitAccordion.HeadingLevel), List?.HeadingLevel);
        builder.AddComponentParameter(3, nameof(BitAccordion.Class), List?.Classes?.Item);
        // Only the title class is carried over; every other part keeps the accordion's defaults.
        builder.AddComponentParameter(4, nameof(BitAccordion.Classes), new BitAccordionClassStyles { Title = List?.Classes?.ItemTitle });
        builder.AddComponentParameter(5, nameof(BitAccordion.Expanded), _expanded);
        // Because this component is the receiver, the callback re-renders the option after storing
        // the value. That render passes _expanded back down, so the two stay in step.
        builder.AddComponentParameter(6, nameof(BitAccordion.ExpandedChanged), EventCallback.Factory.Create<bool>(this, v => _expanded = v));
        builder.AddComponentParameter(7, nameof(BitAccordion.ChildContent), ChildContent);
        builder.CloseComponent();
    }
}

/// <summary>
/// Item becomes each accordion's Class, and ItemTitle becomes its title class.
/// </summary>
public class BitAccordionListClassStyles
{
    public string? Root { get; set; }
    public string? Item { get; set; }
    public string? ItemTitle { get; set; }
}
