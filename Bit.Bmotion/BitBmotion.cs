namespace Bit.Bmotion;

/// <summary>The settings every <see cref="Bmotion"/> starts from.</summary>
public sealed class BmotionOptions
{
    /// <summary>Skips the movement; null follows the browser's reduced-motion setting.</summary>
    public bool? ReducedMotion { get; set; }
}

/// <summary>
/// Sets up Bmotion for an application.
/// </summary>
public static class BitBmotion
{
    internal static BmotionOptions Options { get; private set; } = new();

    /// <summary>Applies <paramref name="configure"/> to the options of every Bmotion in the application.</summary>
    public static void ConfigureBmotionServices(IServiceProvider services, Action<BmotionOptions> configure)
    {
        var options = new BmotionOptions();
        configure(options);
        Options = options;
    }
}
