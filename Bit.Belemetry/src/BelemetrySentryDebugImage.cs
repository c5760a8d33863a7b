using System.Buffers.Binary;
using System.Reflection;

namespace Bit.Belemetry;

/// <summary>
/// A loaded module as Sentry's debug-images list describes it: the file a stack frame belongs to, and
/// the identities (the PDB's GUID with its age or stamp, plus the PE's code id) under which the
/// module's debug file can be fetched.
/// </summary>
internal sealed record BelemetrySentryDebugImage(
    string CodeFile,
    string CodeId,
    string DebugId,
    string? DebugFile,
    string? DebugChecksum)
{
    /// <summary>
    /// Entries live only as long as their module, so an unloaded module's cached identities can be
    /// collected with it.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Module, Entry> _cache = new();

    /// <summary>
    /// Wraps the result so that a module with no readable image is cached too, as a null Image, and
    /// its file is not read again on every call.
    /// </summary>
    private sealed class Entry
    {
        public Entry(BelemetrySentryDebugImage? image) => Image = image;

        public BelemetrySentryDebugImage? Image { get; }
    }

    /// <summary>
    /// The module's identities. Reading the image costs file I/O, so it is cached per module: its
    /// identities do not change while it is loaded.
    /// </summary>
    public static BelemetrySentryDebugImage? Of(Module module) =>
        _cache.GetValue(module, static m => new Entry(Read(m))).Image;

    /// <summary>
    /// Reads the identities from the module's file on disk; null when the module has no file or the
    /// file cannot be read.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("SingleFile", "IL3000",
        Justification = "An assembly bundled into a single-file app has no path of its own (empty): " +
            "it gets no debug image, and its frames keep what the stack trace tells.")]
    private static BelemetrySentryDebugImage? Read(Module module)
    {
        // Only I/O, access, path and security failures are caught; any other exception still
        // surfaces.
        try
        {
            var path = module.Assembly.Location;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            // Never lock the file against others writing or deleting it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.ReadWrite);
            return Read(stream, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException or ArgumentException)
        {
            return null;
        }
    }

    internal static BelemetrySentryDebugImage? Read(Stream stream, string codeFile)
    {
        // DOS header: "MZ", and e_lfanew → the NT signature.
        Span<byte> dos = stackalloc byte[0x40];
        if (!ReadAt(stream, 0, dos) || BinaryPrimitives.ReadUInt16LittleEndian(dos) != 0x5A4D)
        {
            return null;
        }

        // e_lfanew sits at 0x3C in the DOS header and gives the file offset of the "PE\0\0"
        // signature.
        var ntOffset = BinaryPrimitives.ReadInt32LittleEndian(dos[0x3C..]);
        Span<byte> nt = stackalloc byte[24]; // signature + the 20-byte COFF header
        if (ntOffset <= 0 || !ReadAt(stream, ntOffset, nt) || BinaryPrimitives.ReadUInt32LittleEndian(nt) != 0x4550)
        {
            return null;
        }

        // COFF fields sit right after the 4-byte signature: NumberOfSections at +2, TimeDateStamp
        // at +4, SizeOfOptionalHeader at +16.
        var sectionCount = BinaryPrimitives.ReadUInt16LittleEndian(nt[(4 + 2)..]);
        var timeDateStamp = BinaryPrimitives.ReadUInt32LittleEndian(nt[(4 + 4)..]);
        var optionalHeaderSize = BinaryPrimitives.ReadUInt16LittleEndian(nt[(4 + 16)..]);
        // The section count is capped at 96, which bounds the section table allocation. The
        // optional header must hold at least 96 bytes so that SizeOfImage at offset 56 can be
        // read.
        if (sectionCount == 0 || sectionCount > 96 || optionalHeaderSize < 96)
        {
            return null;
        }

        var optionalHeader = new byte[optionalHeaderSize];
        var optionalHeaderOffset = ntOffset + 4 + 20;
        if (!ReadAt(stream, optionalHeaderOffset, optionalHeader))
        {
            return null;
        }

        // The magic says where the data directories start: 16 bytes further in on PE32+.
        var optionalHeaderOffsetInFile = BinaryPrimitives.ReadUInt16LittleEndian(optionalHeader);
        // Directories start at 96 on PE32 and 112 on PE32+. Entry 6 then spans 144..152 or
        // 160..168, which the next check keeps inside the header.
        var directoryOffsetInHeader = optionalHeaderOffsetInFile switch
        {
            0x010B => 96,  // PE32
            0x020B => 112, // PE32+
            _ => -1,
        };
        if (directoryOffsetInHeader < 0)
        {
            return null;
        }

        // Entry 6 is the debug directory: one 28-byte entry per debug record.
        if (directoryOffsetInHeader + 8 * 6 + 8 > optionalHeaderSize)
        {
            return null;
        }

        var sizeOfImage = BinaryPrimitives.ReadUInt32LittleEndian(optionalHeader.AsSpan(56));
        // NumberOfRvaAndSizes sits just before the directories; it must exceed 6 for the debug
        // directory (entry 6) to exist.
        if (BinaryPrimitives.ReadUInt32LittleEndian(optionalHeader.AsSpan(directoryOffsetInHeader - 4)) <= 6)
        {
            return null;
        }

        var debugDirectoryRva = BinaryPrimitives.ReadUInt32LittleEndian(optionalHeader.AsSpan(directoryOffsetInHeader + 8 * 6));
        var debugDirectorySize = BinaryPrimitives.ReadUInt32LittleEndian(optionalHeader.AsSpan(directoryOffsetInHeader + 8 * 6 + 4));
        if (debugDirectoryRva == 0 || debugDirectorySize == 0)
        {
            return null;
        }

        // Section headers are 40 bytes each and follow the optional header directly.
        var sections = new byte[sectionCount * 40];
        if (!ReadAt(stream, optionalHeaderOffset + optionalHeaderSize, sections))
        {
            return null;
        }

        var debugDirectoryOffset = ToFileOffset(sections, debugDirectoryRva);
        // Partial trailing entries are dropped and at most 16 are read. For example, a size of 60
        // gives 2 entries.
        var entryCount = (int)Math.Min(debugDirectorySize / 28, 16);
        if (debugDirectoryOffset < 0 || entryCount == 0)
        {
            return null;
        }

        var debugDirectory = new byte[entryCount * 28];
        if (!ReadAt(stream, debugDirectoryOffset, debugDirectory))
        {
            return null;
        }

        string? debugId = null, debugFile = null, checksum = null;
        for (var i = 0; i < entryCount; i++)
        {
            var entry = debugDirectory.AsSpan(i * 28, 28);
            var entryTimeDateStamp = BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
            var minorVersion = BinaryPrimitives.ReadUInt16LittleEndian(entry[10..]);
            var type = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);
            var dataLength = BinaryPrimitives.ReadUInt32LittleEndian(entry[16..]);
            var pointerToRawData = BinaryPrimitives.ReadUInt32LittleEndian(entry[24..]);
            // Entries with no data, more than 4096 bytes, or no file pointer (not mapped from the
            // file) are skipped.
            if (dataLength == 0 || dataLength > 4096 || pointerToRawData == 0)
            {
                continue;
            }

            var data = new byte[dataLength];
            if (!ReadAt(stream, pointerToRawData, data))
            {
                continue;
            }

            // Only the first CodeView RSDS record counts. Its layout is a 4-byte signature, a
            // 16-byte GUID, a 4-byte age, then the PDB path.
            if (type == 2 && debugId == null && dataLength >= 24 && BinaryPrimitives.ReadUInt32LittleEndian(data) == 0x53445352) // "RSDS"
            {
                var guid = new Guid(data.AsSpan(4, 16));
                var age = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(20));
                // A portable PDB (minor version "PM") is keyed by the entry's stamp, a Windows PDB by its age.
                debugId = minorVersion == 0x504D
                    ? $"{guid:D}-{entryTimeDateStamp:x8}"
                    : $"{guid:D}-{age:x}";
                var terminator = data.AsSpan(24).IndexOf((byte)0);
                // A path with no NUL runs to the end of the record; an empty path yields a null
                // DebugFile.
                debugFile = NullTerminated(terminator < 0 ? data.AsSpan(24) : data.AsSpan(24, terminator));
            }
            else if (type == 19 && checksum == null) // IMAGE_DEBUG_TYPE_PDBCHECKSUM
            {
                // The algorithm's name, a NUL, then the hash bytes.
                var nul = data.AsSpan().IndexOf((byte)0);
                // The algorithm name must be non-empty and at least one hash byte must follow the
                // NUL.
                if (nul > 0 && nul < data.Length - 1)
                {
                    checksum = System.Text.Encoding.UTF8.GetString(data, 0, nul) + ":" + Convert.ToHexStringLower(data.AsSpan(nul + 1));
                }
            }
        }

        // Without a CodeView record there is no debug id to match symbols by, so no image is
        // reported.
        if (debugId == null)
        {
            return null;
        }

        // Sentry's code id for a PE image: the COFF timestamp as eight uppercase hex digits, followed by
        // SizeOfImage in lowercase hex.
        var codeId = timeDateStamp.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) +
            sizeOfImage.ToString("x", System.Globalization.CultureInfo.InvariantCulture);
        // Example: a stamp of 0x5F3A1B2C with a SizeOfImage of 0x24000 gives the code id
        // "5F3A1B2C24000".
        return new BelemetrySentryDebugImage(codeFile, codeId, debugId, debugFile, checksum);
    }

    /// <summary>
    /// Maps an RVA to a file offset through the section that covers it, or returns -1 when no
    /// section does.
    /// </summary>
    private static long ToFileOffset(ReadOnlySpan<byte> sections, uint rva)
    {
        for (var offset = 0; offset + 40 <= sections.Length; offset += 40)
        {
            var section = sections.Slice(offset, 40);
            var virtualSize = BinaryPrimitives.ReadUInt32LittleEndian(section[8..]);
            var virtualAddress = BinaryPrimitives.ReadUInt32LittleEndian(section[12..]);
            var rawSize = BinaryPrimitives.ReadUInt32LittleEndian(section[16..]);
            var rawPointer = BinaryPrimitives.ReadUInt32LittleEndian(section[20..]);
            // The section's extent is the larger of its virtual and raw sizes. The long widening
            // keeps virtualAddress + size from wrapping around as a uint.
            if (rva >= virtualAddress && rva < (long)virtualAddress + Math.Max(virtualSize, rawSize))
            {
                return (long)rawPointer + (rva - virtualAddress);
            }
        }

        return -1;
    }

    private static bool ReadAt(Stream stream, long offset, Span<byte> buffer)
    {
        // Ranges past the end of the stream are rejected up front, so ReadExactly never hits
        // end-of-stream on a truncated file.
        if (offset < 0 || offset + buffer.Length > stream.Length)
        {
            return false;
        }

        stream.Position = offset;
        stream.ReadExactly(buffer);
        return true;
    }

    private static string? NullTerminated(ReadOnlySpan<byte> bytes)
    {
        var end = bytes.IndexOf((byte)0);
        var text = System.Text.Encoding.UTF8.GetString(end < 0 ? bytes : bytes[..end]);
        return text.Length > 0 ? text : null;
    }
}
