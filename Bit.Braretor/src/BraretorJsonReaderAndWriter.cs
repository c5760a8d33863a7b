using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Text.Json;

namespace Bit.Braretor
{
    /// <summary>
    /// Reads the properties of one object of a JSON image document.
    /// </summary>
    public sealed partial class BraretorJsonReader
    {
        private readonly JsonElement _element;

        /// <summary>
        /// Readers are created only by this assembly, each with the path of the object it reads.
        /// </summary>
        internal BraretorJsonReader(JsonElement element, BraretorJsonOptions options, string path)
        {
            _element = element;
            Options = options;
            Path = path;
        }

        /// <summary>The object being read.</summary>
        public JsonElement Element => _element;

        /// <summary>The options the enclosing document is read with.</summary>
        public BraretorJsonOptions Options { get; }

        /// <summary>Where this object is within the document, for error messages — for instance <c>ops[0]</c>.</summary>
        public string Path { get; }

        /// <summary>Reads a string, which must be present.</summary>
        public string GetString(string name)
        {
            // A present JSON null is not treated as absent. It reaches GetString, which returns
            // null.
            if (Optional(name) is not { } value)
                throw Missing(name);
            return Convert(name, () => value.GetString());
        }

        /// <summary>Reads a string, falling back to <paramref name="fallback"/> when it is absent.</summary>
        public string? GetString(string name, string? fallback)
        {
            if (Optional(name) is not { } value)
                return fallback;
            return Convert(name, () => value.GetString());
        }

        /// <summary>Reads a boolean, which defaults to <paramref name="fallback"/> when it is absent.</summary>
        public bool GetBoolean(string name, bool fallback = false)
        {
            if (Optional(name) is not { } value)
                return fallback;
            return Convert(name, value.GetBoolean);
        }

        /// <summary>Reads an integer, which must be present.</summary>
        public int GetInt32(string name)
        {
            if (Optional(name) is not { } value)
                throw Missing(name);
            return Convert(name, value.GetInt32);
        }

        /// <summary>Reads an integer, falling back to <paramref name="fallback"/> when it is absent.</summary>
        public int GetInt32(string name, int fallback)
        {
            if (Optional(name) is not { } value)
                return fallback;
            return Convert(name, value.GetInt32);
        }

        /// <summary>Reads an integer, which is <see langword="null"/> when absent or written as null (as the writer writes a missing value).</summary>
        public int? GetNullableInt32(string name)
        {
            if (Optional(name) is not { ValueKind: not JsonValueKind.Null } value)
                return null;
            return Convert(name, value.GetInt32);
        }

        /// <summary>Reads a floating point number — also one JSON cannot spell, such as <c>"NaN"</c>. Must be present.</summary>
        public float GetSingle(string name)
        {
            if (Optional(name) is not { } value)
                throw Missing(name);
            return Convert(name, () => ReadSingle(value));
        }

        /// <summary>Reads a floating point number, falling back to <paramref name="fallback"/> when it is absent.</summary>
        public float GetSingle(string name, float fallback)
        {
            if (Optional(name) is not { } value)
                return fallback;
            return Convert(name, () => ReadSingle(value));
        }

        /// <summary>Reads a floating point number, which is <see langword="null"/> when absent.</summary>
        public float? GetNullableSingle(string name)
        {
            if (Optional(name) is not { ValueKind: not JsonValueKind.Null } value)
                return null;
            return Convert(name, () => ReadSingle(value));
        }

        /// <summary>Reads a floating point number — also one JSON cannot spell, such as <c>"NaN"</c>. Must be present.</summary>
        public double GetDouble(string name)
        {
            if (Optional(name) is not { } value)
                throw Missing(name);
            return Convert(name, () => ReadDouble(value));
        }

        /// <summary>Reads a floating point number, falling back to <paramref name="fallback"/> when it is absent.</summary>
        public double GetDouble(string name, double fallback)
        {
            if (Optional(name) is not { } value)
                return fallback;
            return Convert(name, () => ReadDouble(value));
        }

        /// <summary>A floating point number written the way JavaScript spells one: as a number, or as <c>"NaN"</c>, <c>"Infinity"</c> or <c>"-Infinity"</c>.</summary>
        public static float ReadSingle(JsonElement element) =>
            element.ValueKind == JsonValueKind.String ? (float)NamedNumber(element) : element.GetSingle();

        /// <inheritdoc cref="ReadSingle"/>
        public static double ReadDouble(JsonElement element) =>
            element.ValueKind == JsonValueKind.String ? NamedNumber(element) : element.GetDouble();

        /// <summary>
        /// Only these three exact, case-sensitive spellings are accepted. Any other string throws
        /// InvalidOperationException, which Convert turns into an error carrying the property's
        /// path.
        /// </summary>
        private static double NamedNumber(JsonElement element) => element.GetString() switch
        {
            "NaN" => double.NaN,
            "Infinity" => double.PositiveInfinity,
            "-Infinity" => double.NegativeInfinity,
            var other => throw new System.InvalidOperationException($"'{other}' is not a number"),
        };

        /// <summary>Reads a <see cref="System.Guid"/>, falling back to <paramref name="fallback"/> when it is absent.</summary>
        public System.Guid GetGuid(string name, System.Guid fallback)
        {
            if (Optional(name) is not { } value)
                return fallback;
            return Convert(name, value.GetGuid);
        }

        /// <summary>
        /// Reads an enumeration by the name of its member, falling back to <paramref name="fallback"/> when it is absent. Numbers are rejected; a
        /// <see cref="System.FlagsAttribute"/> enumeration also accepts a combination of names.
        /// </summary>
        public TEnum GetEnum<TEnum>(string name, TEnum fallback) where TEnum : struct, System.Enum
        {
            if (Optional(name) is not { } value)
                return fallback;

            // A JSON null gives GetString a null, which becomes the empty string and then fails
            // the tests below. Any other value kind throws InvalidOperationException, which
            // Convert reports with the path.
            var text = Convert(name, value.GetString) ?? string.Empty;
            var flags = typeof(TEnum).IsDefined(typeof(System.FlagsAttribute), false);

            // Enum.TryParse also accepts numbers and undefined values, so each further test closes
            // one of those doors. A leading digit, '+' or '-' rejects numeric text such as "3" or
            // "-1". IsNamed rejects a result that prints as a number. For an enumeration without
            // FlagsAttribute, the name the result prints must equal the trimmed text, ignoring
            // case, so a combination such as "Red, Blue" is refused there.
            if (!System.Enum.TryParse(text, true, out TEnum result) || text.Trim().Length is 0 || char.IsDigit(text.Trim()[0]) || text.Trim()[0] is '+' or '-' || !IsNamed(result) || !flags && !string.Equals(result.ToString(), text.Trim(), System.StringComparison.OrdinalIgnoreCase))
                throw Invalid(name, $"'{text}' is not a {typeof(TEnum).Name}");

            return result;
        }

        internal static bool IsNamed<TEnum>(TEnum value) where TEnum : struct, System.Enum
        {
            var text = value.ToString();
            // Enum.ToString prints an undefined value, or an unnamed mix of flags, as digits, with
            // '-' for a negative value. A first character that is neither of these means the value
            // is spelled by member names. The reader and BraretorJsonWriter.WriteEnum share this
            // test, so whatever is written can be read back.
            return text.Length > 0 && !char.IsDigit(text[0]) && text[0] != '-';
        }

        /// <summary>Reads a colour, which must be present.</summary>
        public BraretorRgba32 GetColor(string name)
        {
            if (Optional(name) is not { } value)
                throw Missing(name);
            return ParseColor(name, value);
        }

        /// <summary>Reads a colour, falling back to <paramref name="fallback"/> when it is absent.</summary>
        public BraretorRgba32 GetColor(string name, BraretorRgba32 fallback)
        {
            if (Optional(name) is not { } value)
                return fallback;
            return ParseColor(name, value);
        }

        /// <summary>Reads a pair of numbers as a vector, which must be present.</summary>
        public Vector2 GetVector2(string name)
        {
            var numbers = Numbers(name, 2);
            return numbers is null ? throw Missing(name) : new Vector2(numbers[0], numbers[1]);
        }

        /// <summary>Reads a pair of numbers as a point, which must be present.</summary>
        public PointF GetPointF(string name)
        {
            var numbers = Numbers(name, 2);
            return numbers is null ? throw Missing(name) : new PointF(numbers[0], numbers[1]);
        }

        /// <summary>Reads a pair of whole numbers as a size, which must be present.</summary>
        public Size GetSize(string name) => GetNullableSize(name) ?? throw Missing(name);

        /// <summary>Reads a pair of whole numbers as a size, which is <see langword="null"/> when absent.</summary>
        public Size? GetNullableSize(string name)
        {
            var numbers = Integers(name, 2);
            return numbers is null ? null : new Size(numbers[0], numbers[1]);
        }

        /// <summary>Reads a pair of numbers as a size, which is <see langword="null"/> when absent.</summary>
        public SizeF? GetNullableSizeF(string name)
        {
            var numbers = Numbers(name, 2);
            return numbers is null ? null : new SizeF(numbers[0], numbers[1]);
        }

        /// <summary>Reads four whole numbers as a rectangle, which must be present.</summary>
        public Rectangle GetRectangle(string name) => GetNullableRectangle(name) ?? throw Missing(name);

        /// <summary>Reads four whole numbers as a rectangle, which is <see langword="null"/> when absent.</summary>
        public Rectangle? GetNullableRectangle(string name)
        {
            var numbers = Integers(name, 4);
            return numbers is null ? null : new Rectangle(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        /// <summary>Reads four numbers as a rectangle, which must be present.</summary>
        public RectangleF GetRectangleF(string name)
        {
            var numbers = Numbers(name, 4);
            return numbers is null ? throw Missing(name) : new RectangleF(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        /// <summary>Reads an array of numbers, which is <see langword="null"/> when absent.</summary>
        public float[]? GetSingles(string name)
        {
            if (Optional(name) is not { } array)
                return null;
            if (array.ValueKind is not JsonValueKind.Array)
                throw Invalid(name, "expected an array of numbers");

            // The array is sized from the JSON length, so every slot is filled by the loop below.
            // An empty JSON array gives an empty result, not null.
            var values = new float[array.GetArrayLength()];
            var at = 0;
            foreach (var item in array.EnumerateArray())
                values[at++] = Convert(name, () => ReadSingle(item));
            return values;
        }

        /// <summary>Reads an array of points, which must be present.</summary>
        public Vector2[] GetPoints(string name)
        {
            if (Optional(name) is not { } array)
                throw Missing(name);
            if (array.ValueKind is not JsonValueKind.Array)
                throw Invalid(name, "expected an array of points");

            var points = new Vector2[array.GetArrayLength()];
            var at = 0;
            foreach (var item in array.EnumerateArray())
            {
                // The index in the path is the position of the offending item, because at only
                // grows after a point is stored.
                if (item.ValueKind is not JsonValueKind.Array || item.GetArrayLength() is not 2)
                    throw Invalid($"{name}[{at}]", "expected [x, y]");
                points[at++] = new Vector2(Convert(name, () => ReadSingle(item[0])), Convert(name, () => ReadSingle(item[1])));
            }

            return points;
        }

        /// <summary>
        /// Reads an image reference, which must be present, and resolves it through <see cref="BraretorJsonOptions.ImageResolver"/>.
        /// </summary>
        public BraretorImageBuffer GetImage(string name)
        {
            var name2 = GetString(name);
            // The two failures are told apart: no resolver is set at all, or the resolver returned
            // null for this reference.
            return (Options.ImageResolver ?? throw new BraretorImageDocumentFormatException($"{Path}.{name} refers to the image '{name2}'. Set BraretorJsonOptions.ImageResolver to supply the images a document refers to."))(name2)
                ?? throw new BraretorImageDocumentFormatException($"{Path}.{name} refers to the image '{name2}', which the resolver did not supply.");
        }

        /// <summary>Reads a single image operation, which is <see langword="null"/> when absent.</summary>
        public IBraretorImageOperation? GetOperation(string name) => Optional(name) is { } element ? ReadValue<IBraretorImageOperation>(element, Path + "." + name) : null;

        /// <summary>Reads a pipeline of operations, which is <see cref="BraretorImagePipeline.Empty"/> when absent.</summary>
        public BraretorImagePipeline GetPipeline(string name) =>
            Optional(name) is { } element ? BraretorImagePipeline.From(ReadArray<IBraretorImageOperation>(element, Path + "." + name)) : BraretorImagePipeline.Empty;

        /// <summary>Reads a mask, which is <see langword="null"/> when absent.</summary>
        public BraretorMask? GetMask(string name) => Optional(name) is { } element ? ReadValue<BraretorMask>(element, Path + "." + name) : null;

        /// <summary>Reads an object, which is <see langword="null"/> when absent.</summary>
        public BraretorJsonReader? GetObject(string name)
        {
            if (Optional(name) is not { } value)
                return null;
            if (value.ValueKind is not JsonValueKind.Object)
                throw Invalid(name, "expected an object");
            return new BraretorJsonReader(value, Options, Path + "." + name);
        }

        /// <summary>Reads an array of objects, which is empty when absent.</summary>
        public List<BraretorJsonReader> GetObjects(string name)
        {
            if (Optional(name) is not { } array)
                return new List<BraretorJsonReader>();
            if (array.ValueKind is not JsonValueKind.Array)
                throw Invalid(name, "expected an array of objects");

            // Each element becomes a reader with its own indexed path, such as "ops[2].points[0]".
            // Errors inside it are reported there.
            var objects = new List<BraretorJsonReader>(array.GetArrayLength());
            var at = 0;
            foreach (var item in array.EnumerateArray())
            {
                if (item.ValueKind is not JsonValueKind.Object)
                    throw Invalid($"{name}[{at}]", "expected an object");
                // The index goes into the path and is then incremented. The check above therefore
                // reports the same index as the reader this item would have received.
                objects.Add(new BraretorJsonReader(item, Options, $"{Path}.{name}[{at++}]"));
            }

            return objects;
        }

        internal T ReadValue<T>(JsonElement element, string path) where T : class
        {
            if (element.ValueKind is not JsonValueKind.Object)
                throw new BraretorImageDocumentFormatException(path + " should be an object.");
            // The "type" string picks the codec, so an object with no "type", or with a non-string
            // one, cannot be read at all.
            if (!element.TryGetProperty("type", out var type) || type.ValueKind is not JsonValueKind.String)
                throw new BraretorImageDocumentFormatException(path + " has no \"type\".");

            var name = type.GetString()!;
            // The lookup is by the requested base type together with the name. The same name can
            // therefore mean different codecs for operations, masks and layers.
            var codec = Options.Codecs.Find(typeof(T), name) ?? throw new BraretorImageDocumentFormatException($"{path} is a \"{name}\", which is not a known {Kind(typeof(T))}. Register a codec for it in BraretorJsonOptions.");
            // The codec reads through a reader rooted at this element's path, so its errors name
            // where they happened. Argument, InvalidOperation and Format exceptions are wrapped
            // with the path and the "type" name. Exceptions of other kinds pass through unwrapped.
            try { return (T)codec.Read(new BraretorJsonReader(element, Options, path)); }
            catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException or System.FormatException)
            { throw new BraretorImageDocumentFormatException($"{path} (a \"{name}\") is invalid: {ex.Message}", ex); }
        }

        internal List<T> ReadArray<T>(JsonElement element, string path) where T : class
        {
            if (element.ValueKind is not JsonValueKind.Array)
                throw new BraretorImageDocumentFormatException(path + " should be an array.");

            var list = new List<T>(element.GetArrayLength());
            var at = 0;
            foreach (var item in element.EnumerateArray())
                list.Add(ReadValue<T>(item, $"{path}[{at++}]"));
            return list;
        }

        /// <summary>Reads an array of objects, which is empty when absent.</summary>
        public List<T> GetArray<T>(string name) where T : class =>
            Optional(name) is { } element ? ReadArray<T>(element, Path + "." + name) : new List<T>();

        /// <summary>
        /// Friendly names for the base types used in error messages. Any other type is reported by
        /// its type name.
        /// </summary>
        private static string Kind(System.Type type) =>
            type == typeof(IBraretorImageOperation) ? "operation" :
            type == typeof(BraretorAnnotation) ? "annotation" :
            type == typeof(BraretorLayer) ? "layer" :
            type == typeof(BraretorMask) ? "mask" :
            type.Name;

        private float[]? Numbers(string name, int count)
        {
            if (Optional(name) is not { ValueKind: not JsonValueKind.Null } array)
                return null;
            // The length must be exactly count, so a point given as [1, 2, 3] is an error rather
            // than being cut short.
            if (array.ValueKind is not JsonValueKind.Array || array.GetArrayLength() != count)
                throw Invalid(name, $"expected {count} numbers");

            var numbers = new float[count];
            for (var i = 0; i < count; i++)
                numbers[i] = Convert(name, () => ReadSingle(array[i]));
            return numbers;
        }

        private int[]? Integers(string name, int count)
        {
            if (Optional(name) is not { ValueKind: not JsonValueKind.Null } array)
                return null;
            if (array.ValueKind is not JsonValueKind.Array || array.GetArrayLength() != count)
                throw Invalid(name, $"expected {count} whole numbers");

            var numbers = new int[count];
            for (var i = 0; i < count; i++)
            {
                // The value must be a JSON number that fits an int. A fraction such as 1.5, a
                // value such as 3000000000, and the strings "NaN" or "Infinity" are all rejected,
                // unlike in Numbers.
                if (array[i].ValueKind is not JsonValueKind.Number || !array[i].TryGetInt32(out numbers[i]))
                    throw Invalid(name, "expected whole numbers");
            }

            return numbers;
        }

        private BraretorRgba32 ParseColor(string name, JsonElement value)
        {
            if (value.ValueKind is not JsonValueKind.String || !BraretorRgba32.TryParseHex(value.GetString(), out var color))
                throw Invalid(name, "expected a colour such as \"#ff8800ff\"");
            return color;
        }

        private T Convert<T>(string name, System.Func<T> read)
        {
            // InvalidOperationException (a wrong value kind) and FormatException (for instance,
            // text that is not a Guid) become format errors naming Path.name. Other exceptions
            // pass through.
            try { return read(); }
            catch (System.Exception ex) when (ex is System.InvalidOperationException or System.FormatException) { throw Invalid(name, ex.Message); }
        }

        /// <summary>
        /// Produces, for example, "ops[0] has no \"size\"." The message names the object and the
        /// property it lacks.
        /// </summary>
        private BraretorImageDocumentFormatException Missing(string name) => new BraretorImageDocumentFormatException(Path + " has no \"" + name + "\".");

        /// <summary>
        /// Produces, for example, "ops[0].size is invalid: expected 2 whole numbers."
        /// </summary>
        private BraretorImageDocumentFormatException Invalid(string name, string problem) =>
            new BraretorImageDocumentFormatException($"{Path}.{name} is invalid: {problem}.");
    }

    /// <summary>
    /// Writes the properties of one object of a JSON image document. Each method returns the writer, so that a run of properties may be written in a chain.
    /// </summary>
    public sealed class BraretorJsonWriter
    {
        internal BraretorJsonWriter(Utf8JsonWriter json, BraretorJsonOptions options)
        {
            Json = json;
            Options = options;
        }

        /// <summary>The writer the object is being written to.</summary>
        public Utf8JsonWriter Json { get; }

        /// <summary>
        /// The options the document is written with — <see cref="BraretorJsonOptions.Codecs"/> is how each typed value is written,
        /// and <see cref="BraretorJsonOptions.ImageReferences"/> how an image is referred to.
        /// </summary>
        public BraretorJsonOptions Options { get; }

        /// <summary>Writes a string.</summary>
        public BraretorJsonWriter Write(string name, string value)
        {
            // A null string is written as JSON null. GetString returns null for it rather than
            // treating the property as missing.
            if (value is null)
                Json.WriteNull(name);
            else
                Json.WriteString(name, value);
            return this;
        }

        /// <summary>Writes a boolean.</summary>
        public BraretorJsonWriter Write(string name, bool value)
        {
            Json.WriteBoolean(name, value);
            return this;
        }

        /// <summary>Writes an integer.</summary>
        public BraretorJsonWriter Write(string name, int value)
        {
            Json.WriteNumber(name, value);
            return this;
        }

        /// <summary>Writes an integer, or <see langword="null"/> when it has no value.</summary>
        public BraretorJsonWriter Write(string name, int? value)
        {
            if (value is int number)
                Json.WriteNumber(name, number);
            else
                Json.WriteNull(name);
            return this;
        }

        /// <summary>Writes a floating point number, or the string a JavaScript document would use for <c>NaN</c> or an infinity.</summary>
        public BraretorJsonWriter Write(string name, float value)
        {
            Json.WritePropertyName(name);
            WriteNumberValue(value);
            return this;
        }

        /// <summary>Writes a floating point number, or <see langword="null"/> when it has no value.</summary>
        public BraretorJsonWriter Write(string name, float? value)
        {
            if (value is float number)
                return Write(name, number);
            Json.WriteNull(name);
            return this;
        }

        /// <summary>Writes a floating point number, or the string a JavaScript document would use for <c>NaN</c> or an infinity.</summary>
        public BraretorJsonWriter Write(string name, double value)
        {
            Json.WritePropertyName(name);
            WriteNumberValue(value);
            return this;
        }

        /// <summary>Writes a floating point number as a number, or as the string a JavaScript document uses for <c>NaN</c> or an infinity.</summary>
        public void WriteNumberValue(float value)
        {
            // Utf8JsonWriter refuses non-finite numbers, so NaN and the infinities are written as
            // the strings that NamedNumber reads back.
            if (float.IsFinite(value))
                Json.WriteNumberValue(value);
            else
                Json.WriteStringValue(float.IsNaN(value) ? "NaN" : value > 0 ? "Infinity" : "-Infinity");
        }

        /// <inheritdoc cref="WriteNumberValue(float)"/>
        public void WriteNumberValue(double value)
        {
            // Uses the same spellings as the float overload, so the reader's ReadDouble accepts
            // either.
            if (double.IsFinite(value))
                Json.WriteNumberValue(value);
            else
                Json.WriteStringValue(double.IsNaN(value) ? "NaN" : value > 0 ? "Infinity" : "-Infinity");
        }

        /// <summary>Writes a <see cref="System.Guid"/>.</summary>
        public BraretorJsonWriter Write(string name, System.Guid value)
        {
            Json.WriteString(name, value);
            return this;
        }

        /// <summary>Writes an enumeration as the name it is spelled by. It throws when it is not one of the type's named members — otherwise the document could not spell it back.</summary>
        public BraretorJsonWriter WriteEnum<TEnum>(string name, TEnum value) where TEnum : struct, System.Enum
        {
            // Only a value that prints as member names is written. Otherwise the reader's GetEnum
            // could not parse it back.
            if (!BraretorJsonReader.IsNamed(value))
                throw new System.ArgumentException($"{value} is not a {typeof(TEnum).Name}, so '{name}' cannot be written.", nameof(value));
            Json.WriteString(name, value.ToString());
            return this;
        }

        /// <summary>Writes a colour as a string such as <c>"#ff8800ff"</c>.</summary>
        public BraretorJsonWriter Write(string name, BraretorRgba32 value)
        {
            Json.WriteString(name, value.ToHex(true));
            return this;
        }

        /// <summary>Writes a colour as a string such as <c>"#ff8800ff"</c>, or <see langword="null"/> when it has no value.</summary>
        public BraretorJsonWriter Write(string name, BraretorRgba32? value)
        {
            if (value is BraretorRgba32 color)
                Json.WriteString(name, color.ToHex(true));
            else
                Json.WriteNull(name);
            return this;
        }

        /// <summary>Writes a pair of numbers.</summary>
        public BraretorJsonWriter Write(string name, Vector2 value) => Numbers(name, value.X, value.Y);

        /// <summary>Writes a pair of numbers.</summary>
        public BraretorJsonWriter Write(string name, PointF value) => Numbers(name, value.X, value.Y);

        /// <summary>Writes a pair of whole numbers.</summary>
        public BraretorJsonWriter Write(string name, Size value)
        {
            // Width and height are written as integers, matching the whole numbers GetSize
            // requires.
            Json.WriteStartArray(name);
            Json.WriteNumberValue(value.Width);
            Json.WriteNumberValue(value.Height);
            Json.WriteEndArray();
            return this;
        }

        /// <summary>Writes a pair of whole numbers, or <see langword="null"/> when it has no value.</summary>
        public BraretorJsonWriter Write(string name, Size? value)
        {
            if (value is Size size)
                return Write(name, size);
            Json.WriteNull(name);
            return this;
        }

        /// <summary>Writes a pair of numbers.</summary>
        public BraretorJsonWriter Write(string name, SizeF value) => Numbers(name, value.Width, value.Height);

        /// <summary>Writes four whole numbers.</summary>
        public BraretorJsonWriter Write(string name, Rectangle value)
        {
            // The order is X, Y, Width, Height, the same order GetNullableRectangle passes to the
            // Rectangle constructor.
            Json.WriteStartArray(name);
            Json.WriteNumberValue(value.X);
            Json.WriteNumberValue(value.Y);
            Json.WriteNumberValue(value.Width);
            Json.WriteNumberValue(value.Height);
            Json.WriteEndArray();
            return this;
        }

        /// <summary>Writes four whole numbers, or <see langword="null"/> when there is no rectangle.</summary>
        public BraretorJsonWriter Write(string name, Rectangle? value)
        {
            if (value is Rectangle rectangle)
                return Write(name, rectangle);
            Json.WriteNull(name);
            return this;
        }

        /// <summary>Writes four numbers.</summary>
        public BraretorJsonWriter Write(string name, RectangleF value) => Numbers(name, value.X, value.Y, value.Width, value.Height);

        /// <summary>Writes an array of numbers.</summary>
        public BraretorJsonWriter Write(string name, IReadOnlyList<float> values)
        {
            if (values is null)
            {
                Json.WriteNull(name);
                return this;
            }

            Json.WriteStartArray(name);
            foreach (var value in values)
                WriteNumberValue(value);
            Json.WriteEndArray();
            return this;
        }

        /// <summary>Writes an array of points, each as a pair of numbers.</summary>
        public BraretorJsonWriter Write(string name, IReadOnlyList<Vector2> points)
        {
            Json.WriteStartArray(name);
            foreach (var point in points)
            {
                Json.WriteStartArray();
                WriteNumberValue(point.X);
                WriteNumberValue(point.Y);
                Json.WriteEndArray();
            }
            Json.WriteEndArray();
            return this;
        }

        /// <summary>
        /// Writes an image as the reference <see cref="BraretorJsonOptions.ImageReferences"/> gives for it. It throws when there is no such reference.
        /// </summary>
        public BraretorJsonWriter WriteImage(string name, BraretorImageBuffer image)
        {
            System.ArgumentNullException.ThrowIfNull(image);
            // Writing stops when there is no callback, or when it gives no reference for this
            // image. Without a reference the document could not name the image.
            if (Options.ImageReferences is not { } resolve || resolve(image) is not { } reference)
                throw new System.NotSupportedException("The document refers to an image (an image annotation, an image layer or a bitmap mask). Set BraretorJsonOptions.ImageReferences to say how each image is referred to, and store the images beside the document.");

            Json.WriteString(name, reference);
            return this;
        }

        /// <summary>Writes an image operation under a name — or <see langword="null"/> when there is none.</summary>
        public BraretorJsonWriter Write(string name, IBraretorImageOperation? operation)
        {
            Json.WritePropertyName(name);
            WriteValue(operation);
            return this;
        }

        /// <summary>Writes a pipeline of image operations, as an array of objects.</summary>
        public BraretorJsonWriter Write(string name, BraretorImagePipeline pipeline)
        {
            System.ArgumentNullException.ThrowIfNull(pipeline);
            Json.WriteStartArray(name);
            foreach (var operation in pipeline)
                WriteValue(operation);
            Json.WriteEndArray();
            return this;
        }

        /// <summary>Writes a mask, as an object — or <see langword="null"/> when there is none.</summary>
        public BraretorJsonWriter Write(string name, BraretorMask? mask)
        {
            Json.WritePropertyName(name);
            WriteValue(mask);
            return this;
        }

        /// <summary>Writes the layers of a layered image, as an array of objects.</summary>
        public BraretorJsonWriter Write(string name, IEnumerable<BraretorLayer> layers)
        {
            System.ArgumentNullException.ThrowIfNull(layers);
            Json.WriteStartArray(name);
            foreach (var layer in layers)
                WriteValue(layer);
            Json.WriteEndArray();
            return this;
        }

        /// <summary>Writes an object, and the properties of it <paramref name="body"/> writes.</summary>
        public BraretorJsonWriter WriteObject(string name, System.Action<BraretorJsonWriter> body)
        {
            System.ArgumentNullException.ThrowIfNull(body);
            Json.WriteStartObject(name);
            // The body writes onto this same writer, so its properties land inside the object
            // opened above.
            body(this);
            Json.WriteEndObject();
            return this;
        }

        /// <summary>Writes an array of objects, and the properties of each of them <paramref name="body"/> writes.</summary>
        public BraretorJsonWriter WriteObjects<T>(string name, IEnumerable<T> items, System.Action<BraretorJsonWriter, T> body)
        {
            System.ArgumentNullException.ThrowIfNull(items);
            System.ArgumentNullException.ThrowIfNull(body);
            Json.WriteStartArray(name);
            foreach (var item in items)
            {
                Json.WriteStartObject();
                body(this, item);
                Json.WriteEndObject();
            }
            Json.WriteEndArray();
            return this;
        }

        internal void WriteValue(object? value)
        {
            // A null value is written as JSON null, not as an object. GetOperation and GetMask
            // read it back through ReadValue, which expects an object.
            if (value is null)
            {
                Json.WriteNullValue();
                return;
            }

            var codec = Options.Codecs.Find(value);
            Json.WriteStartObject();
            // "type" is written as the discriminator that ReadValue looks up in Codecs. The codec
            // then writes the remaining properties into the same object.
            Json.WriteString("type", codec.TypeName);
            codec.Write(this, value);
            Json.WriteEndObject();
        }

        /// <summary>
        /// All float groups go through WriteNumberValue, so non-finite components are also written
        /// as strings.
        /// </summary>
        private BraretorJsonWriter Numbers(string name, params System.ReadOnlySpan<float> values)
        {
            Json.WriteStartArray(name);
            foreach (var value in values)
                WriteNumberValue(value);
            Json.WriteEndArray();
            return this;
        }
    }
}
