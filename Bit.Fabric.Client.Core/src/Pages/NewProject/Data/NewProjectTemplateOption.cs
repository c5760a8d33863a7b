/*
 * Defines the fixed set of template options a new project can set, each either a choice among
 * listed values or a true/false toggle. Find and Normalize turn free-text names and values into
 * the canonical strings held in Choices or the literals "true" and "false".
 */
namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;

public sealed record NewProjectTemplateOption(
    string Name,
    NewProjectOptionKind Kind,
    string Default,
    string CliDefault,
    string[] Choices)
{
    /// <summary>
    /// Default and CliDefault differ only for framework (net11.0 versus net10.0) and filesStorage
    /// (S3 versus Local); toggles have empty Choices because Normalize does not consult them for
    /// that kind.
    /// </summary>
    public static IReadOnlyList<NewProjectTemplateOption> All { get; } =
    [
        new("framework", NewProjectOptionKind.Choice, "net11.0", "net10.0", ["net10.0", "net11.0"]),
        new("api", NewProjectOptionKind.Choice, "Integrated", "Integrated", ["Integrated", "Standalone"]),
        new("filesStorage", NewProjectOptionKind.Choice, "S3", "Local", ["Local", "S3", "AzureBlobStorage", "Other"]) { IsTechnical = true },
        new("captcha", NewProjectOptionKind.Choice, "None", "None", ["reCaptcha", "None"]),
        new("aspire", NewProjectOptionKind.Toggle, "true", "true", []),
        new("redis", NewProjectOptionKind.Toggle, "false", "false", []),
        new("cloudflare", NewProjectOptionKind.Toggle, "true", "true", []) { IsTechnical = true },
        new("brouter", NewProjectOptionKind.Toggle, "true", "true", []),
        new("ads", NewProjectOptionKind.Toggle, "false", "false", []),
        new("advancedTests", NewProjectOptionKind.Toggle, "false", "false", []),
        new("theme", NewProjectOptionKind.Choice, "Fluent2", "Fluent2", ["Fluent2", "Fluent", "Cupertino", "Material"])
    ];

    /// <summary>
    /// Yields the options whose IsTechnical is false, which leaves out filesStorage and cloudflare.
    /// </summary>
    public static IEnumerable<NewProjectTemplateOption> SuperTechnical =>
        All.Where(option => !option.IsTechnical);

    public bool IsTechnical { get; init; }

    public static NewProjectTemplateOption? Find(string name) =>
        All.FirstOrDefault(option => string.Equals(option.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the canonical spelling or null: a choice input " s3 " becomes "S3", a toggle input
    /// "ON" becomes "true", and null or unmatched input such as "yes" gives null.
    /// </summary>
    public string? Normalize(string? value)
    {
        return Kind switch
        {
            NewProjectOptionKind.Choice => Choices.FirstOrDefault(choice => string.Equals(choice, value?.Trim(), StringComparison.OrdinalIgnoreCase)),
            NewProjectOptionKind.Toggle => value?.Trim().ToLowerInvariant() switch
            {
                "true" or "on" => "true",
                "false" or "off" => "false",
                _ => null
            },
            _ => null
        };
    }
}
