using System.Text.Json;

namespace Bit.Braretor
{
    public sealed partial class BraretorJsonReader
    {
        /// <summary>The property's value, or null when the object has no such property. A JSON null is returned as a value.</summary>
        private JsonElement? Optional(string name) =>
            _element.ValueKind == JsonValueKind.Object && _element.TryGetProperty(name, out var value) ? value : null;

        /// <summary>True when the object has the property, even with a null value.</summary>
        public bool Has(string name) => Optional(name) is not null;

        /// <summary>Reads a colour that may be null; an absent property gives <paramref name="fallback"/>.</summary>
        public BraretorRgba32? GetNullableColor(string name, BraretorRgba32? fallback = null)
        {
            if (Optional(name) is not { } value)
                return fallback;
            return value.ValueKind == JsonValueKind.Null ? null : ParseColor(name, value);
        }
    }
}
