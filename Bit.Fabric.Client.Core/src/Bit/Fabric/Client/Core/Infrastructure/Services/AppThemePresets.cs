/*
 * Builds, once, a CSS text from the per-theme tables of surface variables. Each theme becomes one
 * rule that matches the root element whose bit-theme attribute holds the theme's name, so
 * switching the attribute switches the variables.
 */
using System.Text;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

/// <summary>
/// The app's surface colors for each theme, as CSS variables under the document's bit-theme
/// attribute (set by <see cref="ThemeService"/>); the layout writes <see cref="Css"/> into the page.
/// </summary>
public static class AppThemePresets
{
    public static IReadOnlyDictionary<AppThemeType, IReadOnlyDictionary<string, string>> Surfaces { get; } = new Dictionary<AppThemeType, IReadOnlyDictionary<string, string>>
    {
        [AppThemeType.Light] = new Dictionary<string, string>
        {
            ["--app-surface"] = "#ffffff",
            ["--app-surface-raised"] = "#f5f5f5",
            ["--app-on-surface"] = "#1b1b1b",
            ["--app-border"] = "#e0e0e0",
        },
        [AppThemeType.Dark] = new Dictionary<string, string>
        {
            ["--app-surface"] = "#121212",
            ["--app-surface-raised"] = "#1e1e1e",
            ["--app-on-surface"] = "#f0f0f0",
            ["--app-border"] = "#333333",
        },
    };

    public static string Css { get; private set; } = string.Empty;

    public static void RegisterSurfaces()
    {
        // Css is empty only until the first build, so later calls return at once.
        if (Css.Length > 0)
            return;

        var css = new StringBuilder();
        foreach (var (theme, variables) in Surfaces)
        {
            // Light gives ":root[bit-theme=light]{--app-surface:#ffffff;...}"; the doubled braces
            // write a literal '{'.
            css.Append($":root[bit-theme={theme.ToString().ToLowerInvariant()}]{{");
            foreach (var (name, value) in variables)
            {
                css.Append(name).Append(':').Append(value).Append(';');
            }
            css.Append('}');
        }
        Css = css.ToString();
    }
}
