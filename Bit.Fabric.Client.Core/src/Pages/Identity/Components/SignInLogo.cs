using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Core.Components.Pages.Identity.Components;

/// <summary>
/// The product's mark as shown on the sign-in form.
/// </summary>
public class SignInLogo : ComponentBase
{
    /// <summary>A sign-in provider's mark (google, apple, github, ...), as the films' sign-in scenes draw it.</summary>
    public static RenderFragment<string> Fragment { get; } = brand => builder =>
    {
        builder.OpenElement(0, "b");
        builder.AddAttribute(1, "class", "app-signin-brand is-" + brand);
        builder.AddAttribute(2, "title", brand);
        builder.AddContent(3, char.ToUpperInvariant(brand[0]));
        builder.CloseElement();
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "img");
        builder.AddAttribute(1, "class", "app-signin-logo");
        builder.AddAttribute(2, "src", "_content/Bit.Fabric.Client.Core/images/logo.svg");
        builder.AddAttribute(3, "alt", "bit Fabric");
        builder.AddAttribute(4, "width", "48");
        builder.AddAttribute(5, "height", "48");
        builder.CloseElement();
    }
}
