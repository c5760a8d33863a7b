using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Bit.Fabric.Shared.Infrastructure.Services;

/// <summary>
/// Where the app runs.
/// </summary>
public static class AppPlatform
{
    /// <summary>
    /// True inside a native host (MAUI, Windows): set by that host at startup.
    /// </summary>
    public static bool IsBlazorHybrid { get; set; }

    public static bool IsWindows => OperatingSystem.IsWindows();

    public static bool IsBrowser => OperatingSystem.IsBrowser();

    /// <summary>
    /// True for the Blazor WebAssembly app served without a server of its own.
    /// </summary>
    public static bool IsWasmStandalone { get; set; }

    /// <summary>
    /// True when compiled ahead of time, where code can't be generated at run time.
    /// </summary>
    public static bool IsAot => RuntimeFeature.IsDynamicCodeSupported is false;
}
