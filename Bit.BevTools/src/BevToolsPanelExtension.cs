/*
 * Wraps one panel descriptor as an extension; BevToolsOptions.AddPanel stores these in Extensions
 * and replaces an older one that has the same Panel.Id.
 */
namespace Bit.BevTools;

/// <summary>Extension adapter registering one <see cref="BevToolsPanelDescriptor"/>.</summary>
internal sealed class BevToolsPanelExtension : IBevToolsExtension
{
    public BevToolsPanelExtension(BevToolsPanelDescriptor panel)
    {
        Panel = panel;
    }

    public BevToolsPanelDescriptor Panel { get; }

    public string Name => Panel.Title + " panel (" + Panel.Id + ")";

    public void Configure(IBevToolsExtensionBuilder builder) => builder.AddPanel(Panel);
}
