namespace Bit.BlazorUI;

using Microsoft.AspNetCore.Components;

/// <summary>
/// Resolves a generative UI component by the name the model requests.
/// </summary>
public interface IBitAiGenerativeUiRegistry
{
    /// <summary>
    /// Returns the component registered under <paramref name="name"/>.
    /// </summary>
    /// <param name="name">The tool's name as the model requested it — the registration key.</param>
    BitAiGenerativeComponent Find(string name);
}
