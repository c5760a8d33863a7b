using Bit.Fabric.Shared.Features.Monitoring;

namespace Bit.Fabric.Shared.Features.Monitoring.Dtos;

/// <summary>
/// Asks for machine translations of a status page text.
/// </summary>
public class DraftTranslationsRequestDto
{
    public string Text { get; set; } = "";

    public string FromCulture { get; set; } = "";

    public string[] ToCultures { get; set; } = [];
}
