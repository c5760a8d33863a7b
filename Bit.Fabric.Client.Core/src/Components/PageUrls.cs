namespace Bit.Fabric.Client.Core.Components;

/// <summary>
/// Addresses the app links to.
/// </summary>
public static class PageUrls
{
    /// <summary>
    /// The sections of the settings page: /settings/{section}.
    /// </summary>
    public static class SettingsSections
    {
        public const string Profile = "profile";
        public const string Privacy = "privacy";
    }
}
