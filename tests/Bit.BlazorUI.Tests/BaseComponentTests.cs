/*
 * Checks the shared behaviour of BitComponentBase through BitText, BitButton and a small subclass.
 * The root receives class, style, id, visibility and unmatched attributes, and OnClick is
 * suppressed while the button is disabled. Cascaded base parameters fill only values the markup
 * left unset, and parameter snapshots compare by value. A component that removes its own parameter
 * before handing the rest to the base still gets correct markup tracking and root attributes.
 */
namespace Bit.BlazorUI.Tests;

public class BaseComponentTests : BunitContext
{
    [Fact]
    public void ClassStyleIdAndExtraAttributesReachTheRoot()
    {
        var cut = Render<BitText>(p => p.Add(c => c.Class, "mine").Add(c => c.Style, "color:red").Add(c => c.Id, "t1")
                                        .Add(c => c.Visibility, BitVisibility.Collapsed).AddUnmatched("data-x", "1")
                                        .AddChildContent("hello"));

        var root = cut.Find("#t1");
        Assert.Contains("bit-txt", root.ClassList);
        Assert.Contains("mine", root.ClassList);
        // Collapsed visibility is appended to the given style as display:none, separated by a
        // semicolon.
        Assert.Equal("color:red;display:none", root.GetAttribute("style"));
        Assert.Equal("1", root.GetAttribute("data-x"));
        Assert.Equal("hello", root.TextContent);
    }

    [Fact]
    public void ButtonClickRaisesOnClickUnlessDisabled()
    {
        var clicks = 0;
        var cut = Render<BitButton>(p => p.Add(c => c.OnClick, (bool _) => clicks++).AddChildContent("Go"));
        cut.Find("button").Click();
        Assert.Equal(1, clicks);

        // After rerendering with Disabled true, the button gets a disabled attribute and the next
        // click does not raise OnClick.
        cut.Render(p => p.Add(c => c.Disabled, true));
        Assert.True(cut.Find("button").HasAttribute("disabled"));
        cut.Find("button").Click();
        Assert.Equal(1, clicks);
    }

    [Fact]
    public void CascadedBaseParametersFillOnlyWhatTheMarkupLeftOpen()
    {
        var cut = Render<BitText>(p => p.Add(c => c.Class, "own"));
        var cascade = new BitComponentBaseParams { Class = "cascaded", Style = "margin:0" };

        // Class was set in markup, so "own" survives the cascade; Style was not, so it takes
        // "margin:0".
        cascade.UpdateBaseParameters(cut.Instance);

        Assert.Equal("own", cut.Instance.Class);
        Assert.Equal("margin:0", cut.Instance.Style);
        Assert.Equal("BitParams.BitComponentBase", new BitComponentBaseParams().Name);
    }

    [Fact]
    public void SnapshotsOfEqualValuesAreEqual()
    {
        var a = BitParamsSnapshot.Of(new Dictionary<string, object> { ["b"] = 2, ["a"] = "x" }, 0);
        var b = BitParamsSnapshot.Of(new Dictionary<string, object> { ["a"] = "x", ["b"] = 2 }, 0);
        // Key order does not matter: the same keys and values give equal snapshots, and one
        // changed value breaks equality.
        Assert.Equal(a, b);
        Assert.NotEqual(a, BitParamsSnapshot.Of(new Dictionary<string, object> { ["a"] = "y", ["b"] = 2 }, 0));
    }

    [Fact]
    public void GeneratedStyleOverrideLeavesTheRestToTheBase()
    {
        var cut = Render<TakingComponent>(p => p.Add(c => c.Label, "L").Add(c => c.Class, "c").AddUnmatched("title", "t"));

        Assert.Equal("L", cut.Instance.Label);
        Assert.True(cut.Instance.SetByMarkup("Label") && cut.Instance.SetByMarkup("Class"));
        Assert.False(cut.Instance.SetByMarkup("Style"));
        Assert.Equal("bit-cmp c", cut.Find("div").ClassName);
        Assert.Equal("t", cut.Find("div").GetAttribute("title"));
    }

    /// <summary>Takes its own parameter out as the AI components' generated SetParametersAsync does.</summary>
    private class TakingComponent : BitComponentBase
    {
        /// <summary>
        /// Names of the parameters this component assigned itself during the current
        /// SetParametersAsync call, so IsSetByMarkup can report them even though the base never
        /// received them.
        /// </summary>
        private readonly HashSet<string> _assigned = [];

        [Parameter] public string? Label { get; set; }

        public bool SetByMarkup(string name) => IsSetByMarkup(name);

        public override Task SetParametersAsync(ParameterView parameters)
        {
            // Cleared on every call, so a parameter missing from the next render no longer counts
            // as set.
            _assigned.Clear();
            // Label is removed from the parameter dictionary and assigned here, so the base never
            // sees it.
            var rest = TakeParametersDictionary(parameters);
            if (rest.Remove("Label", out var label))
            {
                _assigned.Add("Label");
                Label = (string?)label;
            }
            // The remaining parameters go into ParametersCache and the base gets an empty view;
            // the test shows Class and the title attribute still reach the root this way.
            ParametersCache = rest;
            return base.SetParametersAsync(ParameterView.Empty);
        }

        /// <summary>
        /// The locally assigned names are combined with the base's own record, so both Label and
        /// Class report as set by markup.
        /// </summary>
        private protected override bool IsSetByMarkup(string name) => _assigned.Contains(name) || base.IsSetByMarkup(name);

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            // OpenRoot writes the root div with the base's classes and attributes, and the element
            // is closed straight away with no content.
            OpenRoot(builder);
            builder.CloseElement();
        }
    }
}
