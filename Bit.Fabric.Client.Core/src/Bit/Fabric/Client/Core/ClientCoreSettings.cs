using System.ComponentModel.DataAnnotations;

namespace Bit.Fabric.Client.Core;

/// <summary>
/// The client's settings, bound from the configuration's root.
/// </summary>
public class ClientCoreSettings
{
    /// <summary>
    /// Where the Windows app is downloaded from; the features page links to it.
    /// </summary>
    [Url]
    public string? WindowsDownloadUrl { get; set; }
}

[OptionsValidator]
public partial class ClientCoreSettingsValidator : IValidateOptions<ClientCoreSettings>
{
}
