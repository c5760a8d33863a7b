namespace Microsoft.Extensions.Configuration;

public static class IConfigurationExtensions
{
    /// <summary>
    /// The address of the Fabric server ("ServerAddress"), absolute or relative to the app's own.
    /// </summary>
    public static string? GetServerAddress(this IConfiguration configuration) => configuration["ServerAddress"];
}
