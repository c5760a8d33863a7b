namespace Bit.Braretor;

public sealed class BraretorJsonOptions
{
    /// <summary>
    /// Set only on Default; once set, every public setter throws.
    /// </summary>
    private bool _frozen;
    private Func<BraretorImageBuffer, string>? _references;
    private Func<string, BraretorImageBuffer>? _resolver;
    private bool _indented;

    /// <summary>
    /// Creates options with the built-in codecs. Unlike <see cref="Default"/>, these can be changed.
    /// </summary>
    public BraretorJsonOptions()
        => Codecs = new BraretorCodecRegistry(BraretorBuiltInCodecs.All);

    private BraretorJsonOptions(BraretorCodecRegistry codecs)
        => Codecs = codecs;

    /// <summary>Turns a layer's image into a reference to store in the document.</summary>
    public Func<BraretorImageBuffer, string>? ImageReferences
    {
        get => _references;
        set { ThrowIfFrozen(); _references = value; }
    }

    /// <summary>Given a <see cref="ImageReferences"/>'s reference, looks the image up again.</summary>
    public Func<string, BraretorImageBuffer>? ImageResolver
    {
        get => _resolver;
        set { ThrowIfFrozen(); _resolver = value; }
    }

    /// <summary>Whether written JSON is indented; defaults to <c>false</c>.</summary>
    public bool Indented
    {
        get => _indented;
        set { ThrowIfFrozen(); _indented = value; }
    }

    internal BraretorCodecRegistry Codecs { get; }

    /// <summary>
    /// Copies share the same codec registry, so a codec added through one copy is seen by the
    /// other.
    /// </summary>
    internal BraretorJsonOptions WithImages(Func<BraretorImageBuffer, string>? references, Func<string, BraretorImageBuffer>? resolver = null) => new(Codecs)
    {
        ImageReferences = references,
        ImageResolver = resolver,
        Indented = Indented
    };

    /// <summary>
    /// Frozen so that no caller can change options every other caller relies on.
    /// </summary>
    public static BraretorJsonOptions Default { get; } = new() { _frozen = true };

    private void ThrowIfFrozen()
    {
        if (_frozen)
        {
            throw new InvalidOperationException("BraretorJsonOptions.Default is shared and cannot be changed. Create new BraretorJsonOptions instead.");
        }
    }
}
