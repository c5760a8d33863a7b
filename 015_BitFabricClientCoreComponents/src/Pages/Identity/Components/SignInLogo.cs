using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.Fabric.Client.Core.Components.Pages.Identity.Components;

/// <summary>
/// The product's mark as shown on the sign-in form and in the films.
/// </summary>
public class SignInLogo : ComponentBase
{
    public static RenderFragment Fragment { get; } = builder =>
    {
        builder.OpenComponent<SignInLogo>(0);
        builder.CloseComponent();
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
