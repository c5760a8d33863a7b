namespace Bit.Fabric.Shared.Infrastructure.Services;

/// <summary>
/// The environment the app runs in, from ASPNETCORE_ENVIRONMENT / DOTNET_ENVIRONMENT (Production
/// when neither is set).
/// </summary>
public static class AppEnvironment
{
    public static string Current { get; set; } =
        Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
        ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
        ?? "Production";

    public static bool IsDevelopment() => string.Equals(Current, "Development", StringComparison.OrdinalIgnoreCase);

    public static bool IsProduction() => string.Equals(Current, "Production", StringComparison.OrdinalIgnoreCase);
}
