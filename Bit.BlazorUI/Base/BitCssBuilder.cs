namespace Bit.BlazorUI;

/// <summary>Joins the values of registered providers into one class or style string.</summary>
public class BitCssBuilder(string separator)
{
    private readonly List<Func<string?>> _providers = [];

    public BitCssBuilder Register(Func<string?> provider)
    {
        _providers.Add(provider);
        return this;
    }

    /// <summary>Kept for the callers that reset on a change; the value is built on every read.</summary>
    public void Reset() { }

    public string Value => string.Join(separator, _providers.Select(p => p()?.Trim().Trim(separator[0]))
                                                                      .Where(v => string.IsNullOrWhiteSpace(v) is false));
}
