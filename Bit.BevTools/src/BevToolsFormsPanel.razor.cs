namespace Bit.BevTools;

/// <summary>
/// The Forms tab: every form currently rendered: the model, what changed, how each validation went, which display
/// components show its messages, and what validates it.
/// </summary>
public partial class BevToolsFormsPanel
{
    private BevToolsFormInfo[] _forms = [];

    /// <summary>
    /// Discover runs before the listing on every parameter pass, so forms rendered since the last
    /// pass appear in this render.
    /// </summary>
    protected override void OnParametersSet()
    {
        Session.Forms.Discover();
        _forms = Session.Forms.Forms();
    }
}
