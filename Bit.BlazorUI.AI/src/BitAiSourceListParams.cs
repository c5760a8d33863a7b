namespace Bit.BlazorUI;

/// <summary>
/// The parameters model of the <see cref="BitAiSourceList"/> component.
/// </summary>
public class BitAiSourceListParams : BitComponentBaseParams
{
    /// <summary>
    /// The body is empty, so a cascading params object currently changes nothing on the list.
    /// </summary>
    public void UpdateParameters(BitAiSourceList bitAiSourceList)
    {
    }
}
