using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Bit.BevTools;

/// <summary>
/// One property of a logged entry: its name and its value, kept as the object itself when it can be
/// kept safely.
/// </summary>
/// <remarks>
/// `Capture` decides at the logging call rather than later: by the time this is read, the object
/// the caller logged may have been mutated or disposed. Scalars are kept as themselves; any other
/// object keeps its type, a short rendering, and a count when it is a collection.
/// </remarks>
internal readonly struct BevToolsAutoStartLogValue
{
    private BevToolsAutoStartLogValue(
        string? name,
        object? value,
        Type? objectType,
        string? text,
        int? count
    )
    {
        Name = name;
        Value = value;
        ObjectType = objectType;
        Text = text;
        Count = count;
    }

    /// <summary>
    /// The property's name.
    /// </summary>
    public string? Name
    {
        get;
    }

    /// <summary>
    /// What was logged, where `Capture` could keep it as itself: scalars, enums, and strings (clipped
    /// to 8000 characters).
    /// </summary>
    public object? Value
    {
        get;
    }

    /// <summary>
    /// The value's type where `Value` is not kept, or `null` where `Value` already says it all.
    /// </summary>
    public Type? ObjectType
    {
        get;
    }

    /// <summary>
    /// The value's `ToString`, for the values `Capture` could not keep as themselves, where it is no
    /// longer than 500 characters. `null` for an `Unread` value or a longer rendering.
    /// </summary>
    public string? Text
    {
        get;
    }

    /// <summary>Where the value was a collection: how many elements it has.</summary>
    public int? Count
    {
        get;
    }

    public static BevToolsAutoStartLogValue Capture(
        string name,
        object? value
    )
    {
        // Long strings are clipped to 8000 characters and kept as values.
        if (value is string s && s.Length > 8000)
        {
            return new BevToolsAutoStartLogValue(name, BevToolsAutoStartLogProvider.Clip(s, 8000), null, null, null);
        }

        if (IsScalar(value))
        {
            return new BevToolsAutoStartLogValue(name, value, null, null, null);
        }

        // Everything else keeps its type and a short rendering; a collection also keeps its count.
        var rendered = SafeToString(value!);
        var collection = value as ICollection;
        return new BevToolsAutoStartLogValue(name, null, value!.GetType(),
            rendered.Length <= 500 ? rendered : null,
            collection == null ? null : SafeCount(collection));
    }

    /// <summary>
    /// The shape of a value that is not read: its name and type only.
    /// </summary>
    public static BevToolsAutoStartLogValue Unread(
        string name,
        object? value
    ) => new(name, null, value?.GetType(), null, null);

    /// <summary>
    /// Whether a value is kept as itself: `null`, strings, primitives, dates and times, `Guid`,
    /// `Version`, enums and `Uri`.
    /// </summary>
    internal static bool IsScalar(
        object? value
    )
    {
        return value == null
               || value is string
               || value is bool or char
               or byte or sbyte or short or ushort or int or uint or long or ulong
               or float or double or decimal
               or nint or nuint or Half or Int128 or UInt128
               or DateTime or DateTimeOffset or DateOnly or TimeOnly or TimeSpan
               or Guid or Version or Enum
               || value.GetType() == typeof(Uri);
    }

    internal static string SafeToString(
        object value
    )
    {
        try
        {
            return value.ToString() ?? "";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return $"«ToString threw {ex.GetType().Name}»";
        }
    }

    private static int? SafeCount(
        ICollection collection
    )
    {
        // `Count` is implementation-defined, and capture must not let an object's own members
        // decide whether the entry gets recorded.
        try
        {
            return collection.Count;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }
}
