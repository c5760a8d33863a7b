/*
 * Places health checks into display groups and looks up each group's title key, about key, icon
 * and sort position. A check's group is its trimmed category or "Other", and it is matched exactly
 * against the Groups table.
 */
using Bit.Fabric.Shared.Features.Diagnostic;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public static class ProjectChecks
{
    public static string GroupOf(ProjectCheckDto check)
    {
        if (!string.IsNullOrWhiteSpace(check.Category))
        {
            return check.Category.Trim();
        }

        return "Other";
    }

    public static readonly (string Name, string TitleKey, string AboutKey)[] Groups =
    [
        ("Platform", "MonitoringGroupPlatform", "MonitoringGroupPlatformAbout"),
        ("Messaging", "MonitoringGroupMessaging", "MonitoringGroupMessagingAbout"),
        ("Identity", "MonitoringGroupIdentity", "MonitoringGroupIdentityAbout"),
        ("AI", "MonitoringGroupAI", "MonitoringGroupAIAbout"),
        ("Integrations", "MonitoringGroupIntegrations", "MonitoringGroupIntegrationsAbout"),
        ("Websites", "MonitoringGroupWebsites", "MonitoringGroupWebsitesAbout"),
        ("Other", "MonitoringGroupOther", "")
    ];

    public static string TitleOf(string group)
        => Groups.FirstOrDefault(known => known.Name == group).TitleKey ?? group;

    public static string AboutOf(string group)
        => Groups.FirstOrDefault(known => known.Name == group).AboutKey ?? "";

    public static string IconOf(string group)
        => HealthCheckCategories.IconOf(group);

    public static int OrderOf(string group)
    {
        var index = Array.FindIndex(Groups, known => known.Name == group);
        if (index < 0)
        {
            // Unknown groups land between the last two entries: seven entries give 11, after
            // Websites at 10 and before Other at 12.
            return (Groups.Length - 1) * 2 - 1;
        }

        return index * 2;
    }

    public static string ReconnectHref(ProjectDto project)
    {
        // Absolute addresses shrink to host and port; other values pass through, and a null
        // address becomes empty.
        var name = Uri.TryCreate(project.Address, UriKind.Absolute, out var uri)
            ? uri.Authority
            : project.Address ?? "";

        return "/projects/add?address=" + Uri.EscapeDataString(name);
    }

    public static string TitleOf(ProjectCheckDto check)
    {
        if (!string.IsNullOrWhiteSpace(check.Title))
        {
            return check.Title;
        }

        // A blank title falls back to the key, then to "?".
        return check.Key ?? "?";
    }
}
