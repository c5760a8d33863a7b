/*
 * Turns an OTLP export response body, JSON or protobuf, into a short text about dropped items and
 * their count. Describe picks ReadJson or ReadProtobuf by the json flag. The protobuf path scans
 * the top level for field 1 and hands its bytes to ReadPartial, and both walk the wire format
 * through ReadVarint, ReadLength and Skip. Malformed input throws, and Describe catches every
 * exception and answers null.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Bit.Belemetry;

/// <summary>
/// Reads the <c>partialSuccess</c> member of an OTLP export response.
/// </summary>
/// <remarks>
/// A collector that accepted a batch is allowed to answer 200 OK and still say
/// "I dropped some of it".
/// </remarks>
internal static class BelemetryOtlpPartialSuccess
{
    /// <summary>
    /// Returns a human readable description when the response carried a
    /// partial success, or <c>null</c> when it carried nothing worth reporting.
    /// </summary>
    /// <remarks>
    /// Observability must never throw into application code, so a response
    /// that cannot be parsed makes the method fail soft and hand back
    /// <c>null</c>.
    /// </remarks>
    public static string Describe(ReadOnlySpan<byte> body, bool json, out long rejected)
    {
        // The out value must be set before any return, the catch path included, so it stays zero
        // on failure or when there is nothing to report.
        rejected = 0;

        try
        {
            (long count, string? message) = json ? ReadJson(body) : ReadProtobuf(body);

            // A zero or negative count with no message means nothing was dropped.
            if (count <= 0 && string.IsNullOrEmpty(message))
            {
                return null;
            }

            // A negative count is clamped to zero for the out value; if a message came with it,
            // the text below is a warning.
            rejected = Math.Max(0, count);

            // Count 3 with message "bad attr" gives "3 rejected: bad attr"; count 0 with message
            // "slow down" gives "warning: slow down".
            return count > 0
                ? count.ToString(CultureInfo.InvariantCulture) + " rejected" + (string.IsNullOrEmpty(message) ? string.Empty : ": " + message)
                : "warning: " + message;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static (long Rejected, string Message) ReadJson(ReadOnlySpan<byte> body)
    {
        if (body.StartsWith(Encoding.UTF8.Preamble))
        {
            body = body.Slice(Encoding.UTF8.Preamble.Length);
        }

        using JsonDocument document = JsonDocument.Parse(body.ToArray());

        // A body that is not an object, or that lacks an object-valued partialSuccess, reports
        // nothing instead of throwing.
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("partialSuccess", out JsonElement partial)
            || partial.ValueKind != JsonValueKind.Object)
        {
            return (0, null);
        }

        long rejected = 0;
        string message = null;

        foreach (JsonProperty property in partial.EnumerateObject())
        {
            switch (property.Name)
            {
                case "errorMessage" when property.Value.ValueKind == JsonValueKind.String:
                    message = property.Value.GetString();
                    break;

                // Any member whose name begins with "rejected", such as rejectedSpans, is taken as
                // the count, and the last one seen wins. The protobuf JSON mapping writes 64-bit
                // integers as strings, so both forms are accepted; an unparsable string throws and
                // Describe returns null.
                case string name when name.StartsWith("rejected", StringComparison.Ordinal):
                    rejected = property.Value.ValueKind == JsonValueKind.String
                        ? long.Parse(property.Value.GetString() ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture)
                        : property.Value.GetInt64();
                    break;
            }
        }

        return (rejected, message);
    }

    private static (long Rejected, string Message) ReadProtobuf(ReadOnlySpan<byte> body)
    {
        int position = 0;

        while (position < body.Length)
        {
            // The field number sits above the low three bits, which hold the wire type; tag 10 is
            // field 1, wire type 2.
            ulong tag = ReadVarint(body, ref position);
            ulong field = tag >> 3;
            int wire = (int)(tag & 7);

            // A length-delimited field 1 holds the partial success message, and bytes after it are
            // not read.
            if (field == 1 && wire == 2)
            {
                int length = ReadLength(body, ref position);
                return ReadPartial(body.Slice(position, length));
            }

            Skip(body, ref position, wire);
        }

        return (0, null);
    }

    private static (long Rejected, string Message) ReadPartial(ReadOnlySpan<byte> message)
    {
        long rejected = 0;
        string text = null;

        int position = 0;

        while (position < message.Length)
        {
            ulong tag = ReadVarint(message, ref position);
            ulong field = tag >> 3;
            int wire = (int)(tag & 7);

            switch (field, wire)
            {
                // Field 1 as a varint is the count and field 2 as length-delimited is the text;
                // any other field, or these numbers with another wire type, is skipped.
                case (1, 0):
                    rejected = (long)ReadVarint(message, ref position);
                    break;

                case (2, 2):
                    {
                        int length = ReadLength(message, ref position);
                        text = Encoding.UTF8.GetString(message.Slice(position, length));
                        position += length;
                        break;
                    }

                default:
                    Skip(message, ref position, wire);
                    break;
            }
        }

        return (rejected, text);
    }

    private static ulong ReadVarint(ReadOnlySpan<byte> data, ref int position)
    {
        ulong result = 0;

        // Seven payload bits per byte, low bits first, for at most ten bytes; 0xAC 0x02 gives 0x2C
        // | (0x02 << 7) = 300.
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (position >= data.Length)
            {
                throw new FormatException("A truncated varint.");
            }

            byte current = data[position++];
            result |= (ulong)(current & 0x7F) << shift;

            if ((current & 0x80) == 0)
            {
                return result;
            }
        }

        throw new FormatException("A varint longer than 10 bytes.");
    }

    private static int ReadLength(ReadOnlySpan<byte> data, ref int position)
    {
        ulong length = ReadVarint(data, ref position);

        // Checking against the bytes left after the prefix keeps the later Slice inside the span
        // and the int cast in range.
        if (length > (ulong)(data.Length - position))
        {
            throw new FormatException("A length runs past the end of the message.");
        }

        return (int)length;
    }

    private static void Skip(ReadOnlySpan<byte> data, ref int position, int wireType)
    {
        // Fixed64 is 8 bytes, fixed32 is 4, length-delimited reads its own length, and varints are
        // read through below; group and unknown wire types throw.
        int width = wireType switch
        {
            0 => 0,
            1 => 8,
            2 => ReadLength(data, ref position),
            5 => 4,
            _ => throw new FormatException("Wire type " + wireType + " cannot be skipped."),
        };

        if (wireType == 0)
        {
            ReadVarint(data, ref position);
            return;
        }

        if (width > data.Length - position)
        {
            throw new FormatException("A field runs past the end of the message.");
        }

        position += width;
    }
}
