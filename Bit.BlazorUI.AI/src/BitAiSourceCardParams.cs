namespace Bit.BlazorUI;

/// <summary>
/// The parameters model of the <see cref="BitAiSourceCard"/> component.
/// </summary>
public class BitAiSourceCardParams : BitComponentBaseParams
{
    /// <summary>
    /// The body is empty, so a cascading params object currently changes nothing on the card.
    /// </summary>
    public void UpdateParameters(BitAiSourceCard bitAiSourceCard)
    {
    }
}
