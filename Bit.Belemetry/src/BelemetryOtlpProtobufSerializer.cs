/*
 * Encodes a batch of spans, logs or metrics as the bytes of an OTLP protobuf export request. Each
 * Serialize method opens one outer message at field 1 holding the resource, then one scope message
 * at field 2 for each distinct Scope, with that scope's items nested inside.
 * BelemetryProtobufWriter writes into one growing buffer. Every BeginMessage must be closed by
 * EndMessage on its token, innermost first, because EndMessage fills in the length and may move
 * the content it closes. ToArray copies out only the bytes written so far.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Bit.Belemetry;

/// <summary>
/// Hand written Protocol Buffers encoder for OTLP traces, logs and metrics.
/// </summary>
internal static class BelemetryOtlpProtobufSerializer
{
    public static byte[] SerializeTraces(BelemetryBatch batch)
    {
        var writer = new BelemetryProtobufWriter();
        int envelope = writer.BeginMessage(1);
        WriteResource(writer, 1, batch.Resource);

        // GroupBy keeps keys in first-seen order and gathers each scope's items together even when
        // they are interleaved in the batch.
        foreach (var group in batch.Spans.GroupBy(s => s.Scope))
        {
            int scope = writer.BeginMessage(2);
            WriteScope(writer, 1, group.Key);

            foreach (BelemetrySpan span in group)
            {
                WriteSpan(writer, span);
            }

            writer.EndMessage(scope);
        }

        writer.EndMessage(envelope);
        return writer.ToArray();
    }

    public static byte[] SerializeLogs(BelemetryBatch batch)
    {
        var writer = new BelemetryProtobufWriter();
        int envelope = writer.BeginMessage(1);
        WriteResource(writer, 1, batch.Resource);

        foreach (var group in batch.Logs.GroupBy(l => l.Scope))
        {
            int scope = writer.BeginMessage(2);
            WriteScope(writer, 1, group.Key);

            foreach (BelemetryLogRecord log in group)
            {
                WriteLog(writer, log);
            }

            writer.EndMessage(scope);
        }

        writer.EndMessage(envelope);
        return writer.ToArray();
    }

    public static byte[] SerializeMetrics(BelemetryBatch batch, BelemetryMetricTemporality temporality)
    {
        var writer = new BelemetryProtobufWriter();
        int envelope = writer.BeginMessage(1);
        WriteResource(writer, 1, batch.Resource);

        foreach (var group in batch.Metrics.GroupBy(m => m.Scope))
        {
            int scope = writer.BeginMessage(2);
            WriteScope(writer, 1, group.Key);

            foreach (BelemetryMetric metric in group)
            {
                WriteMetric(writer, metric, temporality);
            }

            writer.EndMessage(scope);
        }

        writer.EndMessage(envelope);
        return writer.ToArray();
    }

    private static void WriteResource(BelemetryProtobufWriter w, int field, BelemetryResource resource)
    {
        int m = w.BeginMessage(field);
        WriteAttributes(w, 1, resource.Attributes);

        // Zero is the protobuf default for the dropped count, so only a positive count is written.
        if (resource.Attributes.DroppedCount > 0)
        {
            w.WriteVarintField(2, (ulong)resource.Attributes.DroppedCount);
        }

        w.EndMessage(m);
    }

    private static void WriteScope(BelemetryProtobufWriter w, int field, BelemetryScope scope)
    {
        int m = w.BeginMessage(field);
        w.WriteStringIfNotEmpty(1, scope.Name);
        w.WriteStringIfNotEmpty(2, scope.Version);
        w.EndMessage(m);
    }

    private static void WriteSpan(BelemetryProtobufWriter w, BelemetrySpan span)
    {
        int m = w.BeginMessage(2);
        // Hex ids are written as raw bytes, 16 for a trace id and 8 for a span id; a string of the
        // wrong length is left out, not padded.
        w.WriteHexId(1, span.TraceId, 16);
        w.WriteHexId(2, span.SpanId, 8);
        w.WriteStringIfNotEmpty(3, span.TraceState);

        if (span.ParentSpanId != null)
        {
            w.WriteHexId(4, span.ParentSpanId, 8);
        }

        w.WriteString(5, span.Name);
        // Kind is sent as its numeric value, so the enum numbering must match the OTLP span kind
        // numbers.
        w.WriteInt64(6, (long)span.Kind);
        w.WriteFixed64(7, (ulong)span.StartTimeUnixNano);
        w.WriteFixed64(8, (ulong)span.EndTimeUnixNano);
        WriteAttributes(w, 9, span.Attributes);

        if (span.Attributes.DroppedCount > 0)
        {
            w.WriteVarintField(10, (ulong)span.Attributes.DroppedCount);
        }

        foreach (BelemetrySpanEvent e in span.Events)
        {
            int em = w.BeginMessage(11);
            w.WriteFixed64(1, (ulong)e.TimeUnixNano);
            w.WriteString(2, e.Name);
            WriteAttributes(w, 3, e.Attributes);
            w.EndMessage(em);
        }

        foreach (BelemetrySpanLink l in span.Links)
        {
            int lm = w.BeginMessage(13);
            w.WriteHexId(1, l.TraceId, 16);
            w.WriteHexId(2, l.SpanId, 8);
            w.WriteStringIfNotEmpty(3, l.TraceState);
            WriteAttributes(w, 4, l.Attributes);
            w.EndMessage(lm);
        }

        // The message is written only for Error and the code only when not Unset, so a span with
        // Unset status and a non-null message emits an empty status message.
        if (span.Status != BelemetryStatusCode.Unset || span.StatusMessage != null)
        {
            int sm = w.BeginMessage(15);

            if (span.Status == BelemetryStatusCode.Error)
            {
                w.WriteStringIfNotEmpty(2, span.StatusMessage);
            }

            if (span.Status != BelemetryStatusCode.Unset)
            {
                w.WriteInt64(3, (long)span.Status);
            }

            w.EndMessage(sm);
        }

        // Only the low eight bits of Flags are sent, and the field is written even when zero.
        w.WriteFixed32(16, (uint)(span.Flags & 0xFF));

        w.EndMessage(m);
    }

    private static void WriteLog(BelemetryProtobufWriter w, BelemetryLogRecord log)
    {
        int m = w.BeginMessage(2);
        w.WriteFixed64(1, (ulong)log.TimeUnixNano);

        if (log.Severity != BelemetrySeverity.Unspecified)
        {
            w.WriteInt64(2, (long)log.Severity);
        }

        w.WriteStringIfNotEmpty(3, log.SeverityText);

        if (log.Body != null)
        {
            int am = w.BeginMessage(5);
            w.WriteString(1, log.Body);
            w.EndMessage(am);
        }

        WriteAttributes(w, 6, log.Attributes);

        if (log.Attributes.DroppedCount > 0)
        {
            w.WriteVarintField(7, (ulong)log.Attributes.DroppedCount);
        }

        // Unlike span flags, log flags are left out when zero.
        if (log.Flags != 0)
        {
            w.WriteFixed32(8, (uint)(log.Flags & 0xFF));
        }

        w.WriteHexId(9, log.TraceId, 16);
        w.WriteHexId(10, log.SpanId, 8);

        if (log.ObservedTimeUnixNano != 0)
        {
            w.WriteFixed64(11, (ulong)log.ObservedTimeUnixNano);
        }

        w.WriteStringIfNotEmpty(12, log.EventName);

        w.EndMessage(m);
    }

    private static void WriteMetric(BelemetryProtobufWriter w, BelemetryMetric metric, BelemetryMetricTemporality temporality)
    {
        // A metric with no points for this temporality is skipped whole, so no empty metric
        // message is written.
        IReadOnlyList<BelemetryMetricPoint> points = BelemetryOtlpMetricPoints.Select(metric, temporality);

        if (points.Count == 0)
        {
            return;
        }

        int m = w.BeginMessage(2);
        w.WriteString(1, metric.Name);
        w.WriteStringIfNotEmpty(2, metric.Description);
        w.WriteStringIfNotEmpty(3, metric.Unit);

        // Gauge, sum and histogram data go in Metric fields 5, 7 and 9; any other type gets only
        // its name, description and unit.
        switch (metric.Type)
        {
            case BelemetryMetricType.Gauge:
            {
                int gm = w.BeginMessage(5);

                foreach (BelemetryMetricPoint p in points)
                {
                    WriteNumberPoint(w, p, metric, temporality);
                }

                w.EndMessage(gm);
                break;
            }

            case BelemetryMetricType.Sum:
            {
                int sm = w.BeginMessage(7);

                foreach (BelemetryMetricPoint p in points)
                {
                    WriteNumberPoint(w, p, metric, temporality);
                }

                // Aggregation temporality is field 2 of the Sum message; writing it after the
                // points is fine because protobuf fields may come in any order.
                w.WriteInt64(2, (long)temporality);

                // False is the protobuf default for monotonicity, so it is written only when true.
                if (metric.IsMonotonic)
                {
                    w.WriteBool(3, true);
                }

                w.EndMessage(sm);
                break;
            }

            case BelemetryMetricType.Histogram:
            {
                int hm = w.BeginMessage(9);

                foreach (BelemetryMetricPoint p in points)
                {
                    WriteHistogramPoint(w, p, temporality);
                }

                w.WriteInt64(2, (long)temporality);
                w.EndMessage(hm);
                break;
            }
        }

        w.EndMessage(m);
    }

    private static void WriteNumberPoint(BelemetryProtobufWriter w, BelemetryMetricPoint p, BelemetryMetric metric, BelemetryMetricTemporality temporality)
    {
        // Only a sum under delta temporality reports the point's delta start
        // time and delta value; every other point keeps the cumulative ones.
        bool deltaSum = temporality == BelemetryMetricTemporality.Delta && metric.Type == BelemetryMetricType.Sum;
        int m = w.BeginMessage(1);

        // Gauges carry no start time, so field 2 is left out for them.
        if (metric.Type != BelemetryMetricType.Gauge)
        {
            w.WriteFixed64(2, (ulong)(deltaSum ? p.DeltaStartTimeUnixNano : p.StartTimeUnixNano));
        }

        w.WriteFixed64(3, (ulong)p.TimeUnixNano);

        // Each point gets exactly one value: integers as sfixed64 in field 6, others as a double
        // in field 4.
        if (p.IsInteger)
        {
            w.WriteSFixed64(6, deltaSum ? p.DeltaLongValue : p.LongValue);
        }
        else
        {
            w.WriteDouble(4, deltaSum ? p.DeltaValue : p.Value);
        }

        WriteAttributes(w, 7, p.Attributes);
        w.EndMessage(m);
    }

    private static void WriteHistogramPoint(BelemetryProtobufWriter w, BelemetryMetricPoint p, BelemetryMetricTemporality temporality)
    {
        // A delta histogram point carries the delta values and the cumulative
        // ones otherwise.
        bool delta = temporality == BelemetryMetricTemporality.Delta;
        // The count is held in a local because it also decides below whether min and max are
        // written.
        long count = delta ? p.DeltaCount : p.Count;
        int m = w.BeginMessage(1);
        w.WriteFixed64(2, (ulong)(delta ? p.DeltaStartTimeUnixNano : p.StartTimeUnixNano));
        w.WriteFixed64(3, (ulong)p.TimeUnixNano);
        w.WriteFixed64(4, (ulong)count);
        w.WriteDouble(5, delta ? p.DeltaSum : p.Sum);
        // Bucket counts and bounds are packed as one length prefix followed by 8 bytes per value;
        // an empty array writes nothing.
        w.WritePackedFixed64(6, delta ? p.DeltaBucketCounts : p.BucketCounts);
        w.WritePackedDouble(7, p.ExplicitBounds);
        WriteAttributes(w, 9, p.Attributes);

        // With nothing recorded, min and max are left out.
        if (count > 0)
        {
            w.WriteDouble(11, delta ? p.DeltaMin : p.Min);
            w.WriteDouble(12, delta ? p.DeltaMax : p.Max);
        }

        w.EndMessage(m);
    }

    private static void WriteAttributes(BelemetryProtobufWriter w, int field, BelemetryAttributes attributes)
    {
        foreach (var pair in attributes)
        {
            // Each attribute becomes its own repeated key-value message, with the key in field 1
            // and an AnyValue wrapper at field 2.
            int kv = w.BeginMessage(field);
            w.WriteString(1, pair.Key);

            int any = w.BeginMessage(2);
            WriteAnyValue(w, pair.Value);
            w.EndMessage(any);

            w.EndMessage(kv);
        }
    }

    private static void WriteAnyValue(BelemetryProtobufWriter w, object value)
    {
        // AnyValue fields are string 1, bool 2, int 3, double 4, array 5 and bytes 7. Only boxed
        // long and double match the numeric cases; an int or float falls to the default and is
        // sent as its invariant string.
        switch (value)
        {
            case string s:
                w.WriteString(1, s);
                break;

            case bool b:
                w.WriteBool(2, b);
                break;

            case long l:
                w.WriteInt64(3, l);
                break;

            case double d:
                w.WriteDouble(4, d);
                break;

            case byte[] bytes:
                w.WriteBytes(7, bytes);
                break;

            case string[] strings:
                WriteArray(w, strings, static (m, s) => m.WriteString(1, s));
                break;

            case long[] longs:
                WriteArray(w, longs, static (m, s) => m.WriteInt64(3, s));
                break;

            case double[] doubles:
                WriteArray(w, doubles, static (m, s) => m.WriteDouble(4, s));
                break;

            case bool[] bools:
                WriteArray(w, bools, static (m, s) => m.WriteBool(2, s));
                break;

            default:
                w.WriteString(1, BelemetryAttributes.ToInvariantString(value));
                break;
        }
    }

    /// <summary>
    /// An array is an ArrayValue in AnyValue field 5, and each element is its own AnyValue at field
    /// 1, filled in by the delegate.
    /// </summary>
    private static void WriteArray<T>(BelemetryProtobufWriter w, T[] values, Action<BelemetryProtobufWriter, T> writeValue)
    {
        int a = w.BeginMessage(5);

        foreach (T value in values)
        {
            int v = w.BeginMessage(1);
            writeValue(w, value);
            w.EndMessage(v);
        }

        w.EndMessage(a);
    }
}

/// <summary>
/// Minimal protobuf encoder, enough for the messages this library emits.
/// </summary>
internal sealed class BelemetryProtobufWriter
{
    /// <summary>
    /// Only the first _position bytes are output; the rest is spare capacity.
    /// </summary>
    private byte[] _buffer;
    private int _position;

    public BelemetryProtobufWriter(int initialCapacity = 4096)
    {
        // Capacity is at least 64 bytes, even if a smaller or negative size is asked for.
        _buffer = new byte[Math.Max(64, initialCapacity)];
    }

    public byte[] ToArray() => _buffer.AsSpan(0, _position).ToArray();

    public void WriteString(int field, string value)
    {
        // A null string is sent as an empty one, so the field is still present.
        if (value == null)
        {
            value = string.Empty;
        }

        WriteTag(field, 2);
        int byteCount = Encoding.UTF8.GetByteCount(value);
        // The prefix is the UTF-8 byte count, not the character count: "é" is one char but two
        // bytes. Ensure runs after the prefix, so free space is checked at the final position.
        WriteVarint((uint)byteCount);
        Ensure(byteCount);
        _position += Encoding.UTF8.GetBytes(value.AsSpan(), _buffer.AsSpan(_position));
    }

    public void WriteStringIfNotEmpty(int field, string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            WriteString(field, value);
        }
    }

    public void WriteBytes(int field, ReadOnlySpan<byte> value)
    {
        WriteTag(field, 2);
        WriteVarint((uint)value.Length);
        Ensure(value.Length);
        value.CopyTo(_buffer.AsSpan(_position));
        _position += value.Length;
    }

    public void WriteHexId(int field, string hex, int byteLength)
    {
        // The field is left out if the string is null, the wrong length, or BelemetryHex.TryDecode
        // reports failure.
        if (hex == null || hex.Length != byteLength * 2)
        {
            return;
        }

        Span<byte> raw = stackalloc byte[byteLength];

        if (BelemetryHex.TryDecode(hex, raw))
        {
            WriteBytes(field, raw);
        }
    }

    public void WriteVarintField(int field, ulong value)
    {
        WriteTag(field, 0);
        WriteVarint(value);
    }

    /// <summary>
    /// A negative value cast to ulong encodes as ten varint bytes, as the protobuf int64 encoding
    /// requires.
    /// </summary>
    public void WriteInt64(int field, long value) => WriteVarintField(field, (ulong)value);

    public void WriteBool(int field, bool value) => WriteVarintField(field, value ? 1u : 0u);

    public void WriteFixed64(int field, ulong value)
    {
        WriteTag(field, 1);
        Ensure(8);
        BinaryPrimitives.WriteUInt64LittleEndian(_buffer.AsSpan(_position), value);
        _position += 8;
    }

    public void WriteSFixed64(int field, long value) => WriteFixed64(field, (ulong)value);

    public void WriteFixed32(int field, uint value)
    {
        WriteTag(field, 5);
        Ensure(4);
        BinaryPrimitives.WriteUInt32LittleEndian(_buffer.AsSpan(_position), value);
        _position += 4;
    }

    /// <summary>
    /// The double's IEEE 754 bits are written unchanged as a fixed64.
    /// </summary>
    public void WriteDouble(int field, double value) => WriteFixed64(field, (ulong)BitConverter.DoubleToInt64Bits(value));

    public void WritePackedFixed64(int field, ReadOnlySpan<long> values)
    {
        if (values.IsEmpty)
        {
            return;
        }

        WriteTag(field, 2);
        // The prefix is eight bytes per element; three values give a prefix of 24.
        WriteVarint((ulong)(values.Length * 8));
        Ensure(values.Length * 8);

        foreach (long value in values)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(_buffer.AsSpan(_position), (ulong)value);
            _position += 8;
        }
    }

    public void WritePackedDouble(int field, ReadOnlySpan<double> values)
    {
        if (values.IsEmpty)
        {
            return;
        }

        WriteTag(field, 2);
        WriteVarint((ulong)(values.Length * 8));
        Ensure(values.Length * 8);

        foreach (double value in values)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(_buffer.AsSpan(_position), (ulong)BitConverter.DoubleToInt64Bits(value));
            _position += 8;
        }
    }

    /// <summary>
    /// Opens a length delimited message. Five bytes are reserved up front so a
    /// message never has to be written twice, which keeps the encoder
    /// allocation free apart from the single output array.
    /// </summary>
    public int BeginMessage(int field)
    {
        WriteTag(field, 2);
        // Five varint bytes hold any length up to 2^35 - 1, which covers every int length.
        Ensure(5);
        int token = _position;
        _position += 5;
        return token;
    }

    public void EndMessage(int token)
    {
        // A 200-byte body encodes as 0xC8 0x01, two bytes, so the body moves three bytes left to
        // token + 2 and _position ends at token + 202. An outer message is closed after its inner
        // ones, so its length counts their already shrunk content.
        int contentStart = token + 5;
        int length = _position - contentStart;

        Span<byte> varint = stackalloc byte[5];
        int encoded = EncodeVarint((ulong)length, varint);

        // The common case is a message shorter than 128 bytes, which encodes to
        // a single byte and simply overwrites the spare length slot.
        if (encoded < 5)
        {
            Buffer.BlockCopy(_buffer, contentStart, _buffer, token + encoded, length);
        }

        varint[..encoded].CopyTo(_buffer.AsSpan(token));
        _position = token + encoded + length;
    }

    private void WriteTag(int field, int wireType)
    {
        // Field 16 with wire type 5 gives 133, which takes two varint bytes.
        WriteVarint(((uint)field << 3) | (uint)wireType);
    }

    private void WriteVarint(ulong value)
    {
        // Ten bytes is the longest varint a 64-bit value needs.
        Ensure(10);
        _position += EncodeVarint(value, _buffer.AsSpan(_position));
    }

    private static int EncodeVarint(ulong value, Span<byte> destination)
    {
        int length = 0;

        // Low seven bits first, with the high bit set on every byte but the last; 300 becomes 0xAC
        // 0x02.
        while (value >= 0x80)
        {
            destination[length++] = (byte)(value | 0x80);
            value >>= 7;
        }

        destination[length++] = (byte)value;
        return length;
    }

    private void Ensure(int additional)
    {
        if (_position + additional <= _buffer.Length)
        {
            return;
        }

        // The buffer doubles, or jumps straight to the needed size if that is larger, so one long
        // string needs a single resize.
        int required = Math.Max(_buffer.Length * 2, _position + additional);
        Array.Resize(ref _buffer, required);
    }
}
