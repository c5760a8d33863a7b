/*
 * Extends the core client settings with optional Windows update options, checked by an
 * IValidateOptions implementation that the OptionsValidator attribute generates.
 */
using System.ComponentModel.DataAnnotations;
using Bit.Fabric.Client.Core;
using Microsoft.Extensions.Options;

namespace Bit.Fabric.Client.Windows;

public class ClientWindowsSettings : ClientCoreSettings
{
    /// <summary>
    /// Nullable, so settings without update options are still valid.
    /// </summary>
    public WindowsUpdateOptions? WindowsUpdate { get; set; }
}

public class WindowsUpdateOptions
{
    public bool AutoReload { get; set; }
    public string? FilesUrl { get; set; }
}

[OptionsValidator]
public partial class ClientWindowsSettingsValidator : IValidateOptions<ClientWindowsSettings>
{
}
