using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components;

/// <summary>
/// The base of the routed pages.
/// </summary>
public partial class AppPageBase : AppComponentBase
{
    /// <summary>
    /// The page's own address: absolute, without query string or fragment, as search engines and
    /// structured data should name it.
    /// </summary>
    protected string CanonicalUrl => new Uri(NavigationManager.Uri).GetCanonicalUrl();
}
