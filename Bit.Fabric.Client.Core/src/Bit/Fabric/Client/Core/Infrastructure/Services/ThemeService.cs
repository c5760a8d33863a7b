using Microsoft.JSInterop;
using Bit.Fabric.Shared.Infrastructure.Services.Contracts;

namespace Bit.Fabric.Client.Core.Infrastructure.Services;

public enum AppThemeType
{
    Light,
    Dark
}

/// <summary>
/// The light or dark theme: kept in storage, set on the document and announced to the layout.
/// </summary>
public class ThemeService(IStorageService storageService, IJSRuntime jsRuntime)
{
    private const string ThemeKey = "theme";

    public AppThemeType? CurrentTheme { get; private set; }

    /// <summary>
    /// Raised with the new theme.
    /// </summary>
    public event Action<AppThemeType>? ThemeChanged;

    /// <summary>
    /// Reads the stored theme, else the one the browser prefers.
    /// </summary>
    public async Task<AppThemeType> GetCurrentTheme()
    {
        if (CurrentTheme is { } theme)
            return theme;

        var stored = await storageService.GetItem(ThemeKey);
        CurrentTheme = Enum.TryParse<AppThemeType>(stored, out var parsed)
            ? parsed
            : await jsRuntime.InvokeAsync<bool>("App.prefersDark") ? AppThemeType.Dark : AppThemeType.Light;

        await jsRuntime.InvokeVoidAsync("App.setTheme", CurrentTheme.Value.ToString().ToLowerInvariant());
        return CurrentTheme.Value;
    }

    public async Task<AppThemeType> ToggleTheme()
    {
        var theme = await GetCurrentTheme() is AppThemeType.Light ? AppThemeType.Dark : AppThemeType.Light;
        return await SetTheme(theme);
    }

    public async Task<AppThemeType> SetTheme(AppThemeType theme)
    {
        CurrentTheme = theme;
        await storageService.SetItem(ThemeKey, theme.ToString());
        await jsRuntime.InvokeVoidAsync("App.setTheme", theme.ToString().ToLowerInvariant());
        ThemeChanged?.Invoke(theme);
        return theme;
    }
}
