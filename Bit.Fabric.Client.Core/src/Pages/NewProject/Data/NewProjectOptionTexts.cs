/*
 * Maps template option names and choice values to display strings for a new-project screen. Most
 * strings are localized through the IStringLocalizer passed to each call, and the rest are fixed
 * brand names. Title and Lead take an option name, while ChoiceText and ChoiceDescription take the
 * option name paired with one of its values. All matching is exact and case-sensitive, so callers
 * need canonical spellings such as the values NewProjectTemplateOption.Normalize returns.
 */
using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;

public static class NewProjectOptionTexts
{
    /// <summary>
    /// Unknown names fall through and are returned unchanged, so a null name yields null and an
    /// unlisted name like "foo" displays as "foo"; localized entries convert implicitly from
    /// LocalizedString to string.
    /// </summary>
    public static string? Title(IStringLocalizer localizer, string? name)
    {
        return name switch
        {
            "default" => localizer["NewProjectOptionDefault"],
            "builtIn" => localizer["NewProjectOptionBuiltIn"],
            "framework" => localizer["NewProjectOptionFramework"],
            "theme" => localizer["NewProjectOptionTheme"],
            "api" => localizer["NewProjectOptionApi"],
            "filesStorage" => localizer["NewProjectOptionFilesStorage"],
            "captcha" => localizer["NewProjectOptionCaptcha"],
            "aspire" => "Aspire",
            "redis" => "Redis",
            "cloudflare" => "Cloudflare",
            "brouter" => "bit Brouter",
            "ads" => "Google Ads",
            "advancedTests" => localizer["NewProjectOptionAdvancedTests"],
            _ => name
        };
    }

    /// <summary>
    /// Unlike Title, unmatched names yield null rather than echoing the input, so a caller can tell
    /// there is no lead text to show.
    /// </summary>
    public static string? Lead(IStringLocalizer localizer, string? name)
    {
        return name switch
        {
            "intro" => localizer["NewProjectOptionIntroLead"],
            "builtIn" => localizer["NewProjectOptionBuiltInLead"],
            "framework" => localizer["NewProjectOptionFrameworkLead"],
            "theme" => localizer["NewProjectOptionThemeLead"],
            "api" => localizer["NewProjectOptionApiLead"],
            "filesStorage" => localizer["NewProjectOptionFilesStorageLead"],
            "captcha" => localizer["NewProjectOptionCaptchaLead"],
            "aspire" => localizer["NewProjectOptionAspireLead"],
            "redis" => localizer["NewProjectOptionRedisLead"],
            "cloudflare" => localizer["NewProjectOptionCloudflareLead"],
            "brouter" => localizer["NewProjectOptionBrouterLead"],
            "ads" => localizer["NewProjectOptionAdsLead"],
            "advancedTests" => localizer["NewProjectOptionAdvancedTestsLead"],
            _ => null
        };
    }

    /// <summary>
    /// Wildcard arms catch every remaining value: any framework other than "net10.0" reads ".NET
    /// 11", any api other than "Integrated" reads as standalone, and any captcha other than
    /// "reCaptcha" reads as none. Theme values other than "Fluent2", and all unknown options,
    /// return the raw value.
    /// </summary>
    public static string? ChoiceText(IStringLocalizer localizer, string name, string value)
    {
        return (name, value) switch
        {
            ("framework", "net10.0") => ".NET 10",
            ("framework", _) => ".NET 11",
            ("theme", "Fluent2") => "Fluent 2",
            ("api", "Integrated") => localizer["NewProjectOptionApiIntegrated"],
            ("api", _) => localizer["NewProjectOptionApiStandalone"],
            ("filesStorage", "Local") => localizer["NewProjectOptionStorageLocal"],
            ("filesStorage", "S3") => localizer["NewProjectOptionStorageS3"],
            ("filesStorage", "AzureBlobStorage") => "Azure Blob Storage",
            ("filesStorage", _) => localizer["NewProjectOptionStorageOther"],
            ("captcha", "reCaptcha") => "Google reCAPTCHA",
            ("captcha", _) => localizer["NewProjectOptionNone"],
            _ => value
        };
    }

    /// <summary>
    /// Returns null where no description applies, such as the themes "Fluent" and "Fluent2" or the
    /// captcha "reCaptcha"; only the Cupertino and Material themes get the experimental note.
    /// </summary>
    public static string? ChoiceDescription(IStringLocalizer localizer, string name, string value)
    {
        return (name, value) switch
        {
            ("framework", "net10.0") => localizer["NewProjectOptionNet10Text"],
            ("framework", _) => localizer["NewProjectOptionNet11Text"],
            ("theme", "Cupertino" or "Material") => localizer["NewProjectOptionExperimental"],
            ("api", "Integrated") => localizer["NewProjectOptionApiIntegratedText"],
            ("api", _) => localizer["NewProjectOptionApiStandaloneText"],
            ("filesStorage", "Local") => localizer["NewProjectOptionStorageLocalText"],
            ("filesStorage", "S3") => localizer["NewProjectOptionStorageS3Text"],
            ("filesStorage", "AzureBlobStorage") => localizer["NewProjectOptionStorageAzureText"],
            ("filesStorage", _) => localizer["NewProjectOptionStorageOtherText"],
            ("captcha", "None") => localizer["NewProjectOptionCaptchaNoneText"],
            _ => null
        };
    }
}
