namespace Bit.BlazorUI;

public partial class BitAiArtifactPartViewParams : BitComponentBaseParams
{
}
