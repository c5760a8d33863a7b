namespace Bit.Fabric.Shared.Infrastructure.Attributes;

/// <summary>
/// Says for how long a page's response may be cached: <see cref="MaxAge"/> by the browser and
/// <see cref="SharedMaxAge"/> by shared caches, both in seconds.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class AppResponseCacheAttribute : Attribute
{
    public int MaxAge { get; set; } = -1;

    public int SharedMaxAge { get; set; } = -1;
}
