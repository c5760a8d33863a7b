namespace Bit.Braretor;


/// <summary>
/// Which panel groups the editor shows.
/// </summary>
[Flags]
public enum BraretorEditorPanels
{
    /// <summary>
    /// Each named group is a distinct bit, so any combination can be held.
    /// </summary>
    None = 0,
    Adjust = 1,
    Filters = 2,
    Transform = 4,
    Tools = 8,
    Layers = 16,
    History = 32,
    Export = 64,
    /// <summary>
    /// All is the union of the seven single bits: 1+2+4+8+16+32+64 = 127.
    /// </summary>
    All = 127,
}
