namespace Bit.BevTools;

/// <summary>
/// One read of the browser and page health APIs. Fields are nullable, as
/// each API has its own browser support.
/// </summary>
public sealed class BevToolsBrowserSnapshot
{
	/// <summary>Whether the browser reports being online.</summary>
	public bool? Online { get; set; }

	/// <summary>The page's visibility state.</summary>
	public string? Visibility { get; set; }

	/// <summary>The browser's user agent string.</summary>
	public string? UserAgent { get; set; }

	/// <summary>JS heap in use, in MB.</summary>
	public double? JsHeapUsedMb { get; set; }

	/// <summary>JS heap limit in MB.</summary>
	public double? JsHeapLimitMb { get; set; }

	/// <summary>Page load time in ms.</summary>
	public double? NavigationLoadMs { get; set; }

	/// <summary>Time to DOM content loaded in ms.</summary>
	public double? DomContentLoadedMs { get; set; }

	/// <summary>Number of loaded resources.</summary>
	public int? ResourceCount { get; set; }

	public string? TargetId { get; set; }

	/// <summary>The responsiveness snapshot, or null when not available.</summary>
	public BevToolsResponsivenessSupport? Responsiveness { get; set; }
}
