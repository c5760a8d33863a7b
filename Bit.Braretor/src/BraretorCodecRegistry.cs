namespace Bit.Braretor;

/// <summary>
/// Handles one type of value in a document: how to write it and how to read it back.
/// </summary>
internal sealed record BraretorCodec(
    Type Kind,
    Type Type,
    string TypeName,
    Action<BraretorJsonWriter, object> Write,
    Func<BraretorJsonReader, object> Read);

/// <summary>
/// Looks codecs up by the type of a value, or by the kind of value and its type name.
/// </summary>
internal sealed class BraretorCodecRegistry
{
    private readonly Dictionary<Type, BraretorCodec> _byType = [];
    private readonly Dictionary<(Type Kind, string Name), BraretorCodec> _byName = [];

    public BraretorCodecRegistry(IEnumerable<BraretorCodec> codecs)
    {
        foreach (var codec in codecs)
        {
            Add(codec);
        }
    }

    public void Add(BraretorCodec codec)
    {
        // A new codec replaces any earlier one with the same type or the same kind and name, in both lookups.

        if (_byName.TryGetValue((codec.Kind, codec.TypeName), out var existingName) &&
            _byType.TryGetValue(existingName.Type, out var existingType) && ReferenceEquals(existingType, existingName))
        {
            // Drops the type entry of the codec that held this kind and name, but only if that
            // entry still points at it, so a removed codec can never be found by type.
            _byType.Remove(existingName.Type);
        }

        if (_byType.TryGetValue(codec.Type, out var existingTypeCodec) &&
            _byName.TryGetValue((existingTypeCodec.Kind, existingTypeCodec.TypeName), out var existingNameCodec) &&
            ReferenceEquals(existingNameCodec, existingTypeCodec))
        {
            // Likewise drops the name entry of the codec that held this type, leaving no stale
            // name lookup behind.
            _byName.Remove((existingTypeCodec.Kind, existingTypeCodec.TypeName));
        }

        _byType[codec.Type] = codec;
        _byName[(codec.Kind, codec.TypeName)] = codec;
    }

    /// <summary>
    /// Throws NotSupportedException when no codec is registered for the exact runtime type; a codec
    /// for a base type or interface does not match.
    /// </summary>
    public BraretorCodec Find(object value)
    {
        var type = value.GetType();

        if (_byType.TryGetValue(type, out var codec))
        {
            return codec;
        }

        throw new NotSupportedException(
            $"{type.Name} has no JSON codec. Register one with BraretorJsonOptions.Add<{type.Name}>(...) so the document can be written and read back.");
    }

    public BraretorCodec Find(Type kind, string name)
    {
        if (_byName.TryGetValue((kind, name), out var codec))
        {
            return codec;
        }

        // With no exact match, falls back to any codec with the same type name whose type fits the
        // kind; returns null when none does, so callers must handle null.
        return _byName.Values.FirstOrDefault(c => c.TypeName == name && kind.IsAssignableFrom(c.Type))!;
    }
}
