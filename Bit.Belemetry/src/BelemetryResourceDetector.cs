/*
 * Adds resource attributes for the host and process and, when useEnvironment is set, for an Azure
 * App Service or Container Apps instance read from the platform's environment variables. Every
 * value goes through SetIfAbsent, so attributes already present keep their values. GetEnv treats
 * blank or whitespace variables as unset, so GetPlatformInstanceId falls through to the Container
 * App replica name when the App Service id is blank.
 */
using System.IO;

namespace Bit.Belemetry;

internal static class BelemetryResourceDetector
{
    // The stable id shared by the traces and the logs of this process: the App Service replica, else the Container App replica.
    public static string? GetPlatformInstanceId() =>
        GetEnv("WEBSITE_INSTANCE_ID") ?? GetEnv("CONTAINER_APP_REPLICA_NAME");

    public static void Detect(BelemetryAttributes attributes, bool useEnvironment)
    {
        attributes.SetIfAbsent("host.name", Environment.MachineName);
        attributes.SetIfAbsent("process.pid", Environment.ProcessId);
        // The executable's name without the extension, the form OTel's process.executable.name takes.
        if (Environment.ProcessPath is { Length: > 0 } path)
        {
            attributes.SetIfAbsent("process.executable.name", Path.GetFileNameWithoutExtension(path));
        }
        // Any exception while reading the user name is swallowed, so process.owner is simply left
        // unset and detection goes on.
        try
        {
            attributes.SetIfAbsent("process.owner", Environment.UserName);
        }
        catch
        {
        }

        if (useEnvironment)
        {
            DetectAzure(attributes);
        }
    }

    private static void DetectAzure(BelemetryAttributes attributes)
    {
        // App Service is checked first and returns, so a process with WEBSITE_SITE_NAME never gets
        // Container Apps attributes; a set FUNCTIONS_EXTENSION_VERSION marks the site as a
        // Functions app.
        if (GetEnv("WEBSITE_SITE_NAME") is { } site)
        {
            var functions = GetEnv("FUNCTIONS_EXTENSION_VERSION") != null;
            attributes.SetIfAbsent("cloud.provider", "azure");
            attributes.SetIfAbsent("cloud.platform", functions ? "azure_functions" : "azure_app_service");
            attributes.SetIfAbsent("cloud.region", GetEnv("REGION_NAME"));
            attributes.SetIfAbsent("azure.app.service.stamp", GetEnv("WEBSITE_HOME_STAMPNAME"));
            attributes.SetIfAbsent("host.id", GetEnv("WEBSITE_INSTANCE_ID"));
            attributes.SetIfAbsent("cloud.resource_id", AppServiceResourceId(site, GetEnv("WEBSITE_RESOURCE_GROUP"), GetEnv("WEBSITE_OWNER_NAME"), functions));
            return;
        }
        if (GetEnv("CONTAINER_APP_NAME") is { } app)
        {
            attributes.SetIfAbsent("cloud.provider", "azure");
            attributes.SetIfAbsent("cloud.platform", "azure_container_apps");
            attributes.SetIfAbsent("azure.container_apps.app", app);
            attributes.SetIfAbsent("azure.container_apps.revision", GetEnv("CONTAINER_APP_REVISION"));
            attributes.SetIfAbsent("host.id", GetEnv("CONTAINER_APP_REPLICA_NAME"));
        }
    }

    // The resource id App Service's settings make up: the subscription is the owner name's part before the '+'.
    internal static string? AppServiceResourceId(string siteName, string? resourceGroup, string? ownerName, bool functions)
    {
        // Without both the resource group and the owner name, no resource id can be built.
        if (resourceGroup is null || ownerName is null)
        {
            return null;
        }
        var plus = ownerName.IndexOf('+', StringComparison.Ordinal);
        // A missing '+', or one at index 0, leaves no subscription part, so no id is returned.
        // Example: owner "sub1+other", group "rg", site "web" gives
        // /subscriptions/sub1/resourceGroups/rg/providers/Microsoft.Web/sites/web.
        if (plus <= 0)
        {
            return null;
        }
        var subscription = ownerName[..plus];
        return $"/subscriptions/{subscription}/resourceGroups/{resourceGroup}/providers/Microsoft.Web/sites/{siteName}";
    }

    private static string? GetEnv(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
