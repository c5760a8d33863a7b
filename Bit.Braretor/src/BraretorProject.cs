using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;

namespace Bit.Braretor;

/// <summary>
/// A whole editing session, between sittings: the pixels a person will not make
/// again and the recipe stack reaching back through every edit. One file holds
/// both, and opening it gives the stack back exactly as it was when it was saved.
/// </summary>
/// <remarks>
/// <para>
/// Everything a project is made on can be put back one recipe at a time: every
/// edit is derived from the source, so the source and the stack are all the file
/// needs. The pixels are stored where no stack could make them back — the picture
/// as it arrived, and anything else the editor holds besides the source and the
/// edits, such as detached selections or the layers of a current edit.
/// </para>
/// <para>
/// It is a ZIP of a manifest, the document JSON, and those images as PNG. PNG is
/// lossless, so the edits on it are still losslessly invertible; the JSON is the
/// one <see cref="BraretorJson"/> makes, so everything it can hold, a project holds.
/// Saving neither changes the document in place nor causes it to be saved, as
/// <see cref="BraretorJson.Serialize"/> does not.
/// </para>
/// </remarks>
public sealed class BraretorProject : IDisposable
{
    /// <summary>
    /// The entry names and format values below are repeated as literals in SaveAsync and Manifest,
    /// so a change here must be made there too or saved projects stop loading.
    /// </summary>
    private const string ManifestName = "manifest.json";
    private const string DocumentName = "document.json";
    private const string ImagesFolder = "images/";
    private const string Format = "braretor-project";
    private const int Version = 1;
    /// <summary>
    /// 67108864 bytes is 64 MiB. It caps the manifest and the document JSON, each on its own,
    /// inside the overall unpack budget.
    /// </summary>
    private const long MaxManifestBytes = 67108864;
    private const int MaxImageNameLength = 128;
    /// <summary>
    /// 2147483591 is Array.MaxLength, the most a MemoryStream can hold. Capping the read here keeps
    /// the (int)buffer.Length cast in LoadAsync from overflowing.
    /// </summary>
    private const long MaxProjectBytes = 2147483591;

    /// <summary>
    /// Wraps a picture and a stack of recipes read from one of the same session.
    /// </summary>
    private BraretorProject(
        BraretorImageBuffer original,
        BraretorImageDocument document,
        IReadOnlyList<BraretorImageBuffer> images)
    {
        Original = original;
        Document = document;
        Images = images;
    }

    /// <summary>
    /// The picture the edits are made to, as it arrived: a document alone could
    /// not be made back whole. It is <c>null</c> once <see cref="DetachOriginal"/>
    /// has taken it.
    /// </summary>
    public BraretorImageBuffer? Original { get; private set; }

    /// <summary>
    /// The stack of recipes the session has reached, which is exactly what is
    /// saved: the pixels keep no one between sittings. <see cref="BraretorJson.Serialize"/>
    /// explains what a document holds that <see cref="BraretorJson.SerializeFormula"/>
    /// does not and the other way about, and a project holds all of it.
    /// </summary>
    public BraretorImageDocument Document { get; }

    /// <summary>
    /// Everything the editor holds besides the document and its source: a selection
    /// cut from two pictures keeps both; the layers of a current edit keep too, since
    /// nothing else could hold them.
    /// </summary>
    public IReadOnlyList<BraretorImageBuffer> Images { get; private set; }

    /// <summary>
    /// Gives the picture away and says so, for an owner that takes it over instead
    /// of sharing it — the picture taken from a file is alone, and the copying a
    /// share would do is exactly the cost being saved. Disposing the project
    /// afterwards leaves the picture for whoever took it.
    /// </summary>
    public BraretorImageBuffer? DetachOriginal()
    {
        // Original is cleared before it is returned, so a later Dispose skips the buffer the
        // caller now owns.
        BraretorImageBuffer? original = Original;

        Original = null;

        return original;
    }

    /// <summary>
    /// Gives the other pictures away and says so; they are not the document's, and
    /// every one-recipe undo points back through them, so the editor must be
    /// finished coming back before it takes them over.
    /// </summary>
    public IReadOnlyList<BraretorImageBuffer> DetachImages()
    {
        IReadOnlyList<BraretorImageBuffer> images = Images;

        // An empty list rather than null, so Dispose and readers of Images never need a null
        // check.
        Images = Array.Empty<BraretorImageBuffer>();

        return images;
    }

    /// <summary>
    /// Releases the pixels this project holds that were not given away; the document
    /// is not the project's to dispose while anything else is still editing with it.
    /// </summary>
    public void Dispose()
    {
        // Only what has not been detached is released. Document is never disposed here.
        Original?.Dispose();
        Original = null;

        foreach (BraretorImageBuffer image in Images)
            image.Dispose();

        Images = Array.Empty<BraretorImageBuffer>();
    }

    /// <summary>
    /// Saves a session so <see cref="LoadAsync(Stream,BraretorProjectOptions?,CancellationToken)"/>
    /// gives it back exactly: the manifest and the document written first, then the
    /// original and every image the document names, each once, no matter how often
    /// it is kept alive. They are PNG, which is lossless, so the recipes promise is
    /// still met.
    /// </summary>
    /// <param name="options">A picture a sitting arrived with — a camera's rotation
    /// in its metadata — is the one thing a PNG would destroy and a project ought
    /// not to: the original is saved as <see cref="BraretorProjectOptions.OriginalMetadata"/>
    /// says. The pictures a project only keeps alive are saved without, since no
    /// later recipe reads their metadata.</param>
    public static async Task SaveAsync(
        Stream destination,
        BraretorImageBuffer original,
        BraretorImageDocument document,
        BraretorProjectOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(document);

        // The document must match the original pixel for pixel in size, or reloading would fail
        // the same check in LoadAsync.
        if (document.SourceSize != original.Size)
        {
            throw new ArgumentException(
                $"The document was made for a {document.SourceSize.Width}x{document.SourceSize.Height} image, not this {original.Width}x{original.Height} one.",
                nameof(document));
        }

        options ??= BraretorProjectOptions.Default;

        // Keyed by reference, so one buffer kept alive from several places is named and stored
        // once. Names are numbered in first-seen order: the first is images/1.png, the second
        // images/2.png. names.Count is read before the new entry is added.
        var names = new Dictionary<BraretorImageBuffer, string>(ReferenceEqualityComparer.Instance);
        // Serialize must run before the manifest is written, because the callback is what fills
        // names with every image the document refers to.
        string json = BraretorJson.Serialize(
            document,
            (options.Json ?? BraretorJsonOptions.Default).WithImages(
                image => names.TryGetValue(image, out string? name) ? name : names[image] = $"images/{names.Count + 1}.png"));

        // The whole archive is built in memory first, so a failure while encoding writes nothing
        // to destination.
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteText(zip, "manifest.json", Manifest(names.Values.ToArray()));
            WriteText(zip, "document.json", json);
            // Only the original keeps metadata, as options say. Every other image is written with
            // metadata removed.
            WritePng(zip, "images/original.png", original, options, options.OriginalMetadata, cancellationToken);

            foreach ((BraretorImageBuffer image, string name) in names)
            {
                cancellationToken.ThrowIfCancellationRequested();
                WritePng(zip, name, image, options, BraretorMetadataPolicy.Remove, cancellationToken);
            }
        }

        // Rewind before copying. ZipArchive leaves the position at the end of what it wrote.
        buffer.Position = 0;
        await buffer.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
    }

    private static string Manifest(IReadOnlyList<string> images)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("format", "braretor-project");
            writer.WriteNumber("version", 1);
            writer.WriteString("document", "document.json");
            writer.WriteString("original", "images/original.png");
            writer.WriteStartArray("images");

            foreach (string image in images)
                writer.WriteStringValue(image);

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteText(ZipArchive zip, string name, string text)
    {
        using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        entry.Write(System.Text.Encoding.UTF8.GetBytes(text));
    }

    private static void WritePng(
        ZipArchive zip,
        string name,
        BraretorImageBuffer image,
        BraretorProjectOptions options,
        BraretorMetadataPolicy metadata,
        CancellationToken cancellationToken)
    {
        BraretorEncodedImage png = BraretorPngEncoder.Encode(
            image,
            new BraretorImageExportOptions { Format = BraretorImageFormat.Png, Metadata = metadata, PngCompressionLevel = options.PngCompressionLevel },
            cancellationToken);

        // PNG data is already deflated, so compressing the entry again would cost time and save
        // almost nothing.
        using var entry = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
        entry.Write(png.Data);
    }

    /// <summary>
    /// Reads a project into memory, so every edit it names can be made again the
    /// moment it is opened — recovery of whatever was being edited is the point, and
    /// the pictures are PNG, whose size is only known while reading them. By default
    /// a file bigger than <c>1073741824</c> bytes, one unpacking to more than
    /// <c>1073741824</c> bytes, or more than <c>1024</c> files is rejected: those are
    /// the limits, the bounds that let a hostile file not bring us down.
    /// </summary>
    public static async Task<BraretorProject> LoadAsync(
        Stream source,
        BraretorProjectOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        options ??= BraretorProjectOptions.Default;

        // The bytes the limit allows come in first, bounded before a decompressor
        // ever sees them.
        using var buffer = new MemoryStream();
        // Whichever limit is lower bounds the raw file. The file is buffered whole, so a stream
        // that never ends still stops at the limit.
        await CopyBoundedAsync(source, buffer, Math.Min(options.MaxUnpackedBytes, MaxProjectBytes), "The project file", cancellationToken).ConfigureAwait(false);

        // The entry count is the file's own claim about how much work parsing it will
        // be, asked before a library has a chance to act on it: their central
        // directory lists every file before reading any of them, so the scan is all it costs.
        CountEntries(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), options.MaxEntries);

        // CountEntries read the bytes through GetBuffer without moving the position, but this
        // rewind keeps ZipArchive independent of that.
        buffer.Position = 0;

        ZipArchive zip;

        try
        {
            zip = new ZipArchive(buffer, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException ex)
        {
            throw new BraretorImageDocumentFormatException("The file is not a Braretor project: it is not a ZIP archive.", ex);
        }

        var decoded = new Dictionary<string, BraretorImageBuffer>(StringComparer.Ordinal);
        BraretorImageBuffer? original = null;

        try
        {
            using (zip)
            {
                // What the entries unpack to is spent as they are read, so a project
                // too small to state an unpacked size but big to unpack is refused too.
                var budget = new UnpackBudget(options.MaxUnpackedBytes, options.TotalPixelLimit);

                using JsonDocument manifest = ParseManifest(ReadEntry(zip, ManifestName, budget, MaxManifestBytes));
                JsonElement root = manifest.RootElement;

                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("format", out JsonElement format)
                    || format.ValueKind != JsonValueKind.String
                    || format.GetString() != Format)
                {
                    throw new BraretorImageDocumentFormatException("The file is not a Braretor project: its manifest does not say it is one.");
                }

                // A version that is missing, not a number, or beyond Int32 becomes 0, which the
                // range check below rejects.
                int version = root.TryGetProperty("version", out JsonElement number)
                    && number.ValueKind == JsonValueKind.Number
                    && number.TryGetInt32(out int value)
                        ? value
                        : 0;

                if (version is < 1 or > Version)
                    throw new BraretorImageDocumentFormatException($"The project is format version {version}; this version of Braretor reads versions 1 to {Version}.");

                string documentName = ImageOrFileName(root, "document", allowDocument: true);
                string originalName = ImageOrFileName(root, "original", allowDocument: false);

                // The names the manifest lists, so no entry can be its own name's
                // morph — a PNG stored as whatever a document asks for is no PNG —
                // and no listed one is decoded until (unless) the document names it.
                var images = new HashSet<string>(StringComparer.Ordinal);

                if (root.TryGetProperty("images", out JsonElement listed))
                {
                    if (listed.ValueKind != JsonValueKind.Array)
                        throw new BraretorImageDocumentFormatException($"{"$.images"} in the manifest must be an array.");

                    foreach (JsonElement entry in listed.EnumerateArray())
                    {
                        if (entry.ValueKind != JsonValueKind.String)
                            throw new BraretorImageDocumentFormatException("$.images may only hold file names.");

                        // CheckImageName allows only letters, digits, '-' and '_' after images/.
                        // This means no listed name can hold a '/' or '..' that would reach
                        // outside the folder.
                        images.Add(CheckImageName(entry.GetString()!));
                    }
                }

                // The original is read first, so the document can be held to it.
                original = DecodePng(zip, originalName, budget, options, cancellationToken);

                BraretorImageDocument document = BraretorJson.DeserializeDocument(
                    System.Text.Encoding.UTF8.GetString(ReadEntry(zip, documentName, budget, MaxManifestBytes)),
                    (options.Json ?? BraretorJsonOptions.Default).WithImages(
                        null,
                        name =>
                        {
                            // The cache makes an image the document names many times decode once
                            // and count against the budgets once.
                            if (decoded.TryGetValue(name, out BraretorImageBuffer? loaded))
                                return loaded;

                            // A name the manifest did not list is never opened. The deserializer
                            // gets null for it.
                            if (!images.Contains(name))
                                return null;

                            cancellationToken.ThrowIfCancellationRequested();

                            return decoded[name] = DecodePng(zip, name, budget, options, cancellationToken);
                        }));

                if (document.SourceSize != original.Size)
                {
                    throw new BraretorImageDocumentFormatException(
                        $"The project's document was made for a {document.SourceSize.Width}x{document.SourceSize.Height} image, but its original is {original.Width}x{original.Height}.");
                }

                // Images holds only the pictures the document actually named. Listed but unused
                // entries are never decoded.
                return new BraretorProject(original, document, decoded.Values.ToArray());
            }
        }
        catch (Exception ex)
        {
            // On any failure, every buffer decoded so far is released here. On success, ownership
            // passes to the project instead.
            original?.Dispose();

            foreach (BraretorImageBuffer image in decoded.Values)
                image.Dispose();

            // Errors from the ZIP library or the entry streams are reported as a damaged project.
            // Every other exception, including cancellation, passes through unchanged.
            if (ex is InvalidDataException or NotSupportedException)
                throw new BraretorImageDocumentFormatException("The project file is damaged: " + ex.Message, ex);

            throw;
        }
    }

    private static JsonDocument ParseManifest(byte[] json)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new BraretorImageDocumentFormatException("The project's manifest is not valid JSON: " + ex.Message, ex);
        }
    }

    // The counts are read here before a library sees the archive: the end record
    // first, searched for from the end, then the directory records it names,
    // walked by their own lengths.
    private static void CountEntries(ReadOnlySpan<byte> zip, int max)
    {
        // An end-of-central-directory record is at least 22 bytes and may be followed by a comment
        // of up to 65535 bytes. That is why the scan starts 22 bytes from the end and goes back no
        // further than the comment allows.
        const int EndRecord = 22;
        const int MaxComment = 65535;

        int at = -1;

        // The i >= 0 bound keeps files shorter than 22 bytes from being read at all.
        for (int i = zip.Length - EndRecord; i >= 0 && i >= zip.Length - EndRecord - MaxComment; i--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(zip[i..]) == 0x06054b50)
            {
                at = i;

                break;
            }
        }

        if (at < 0)
            return; // not an archive at all; the library will say so

        // Offset 10 holds the total entry count and offset 16 the start of the central directory.
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(zip[(at + 10)..]);
        long start = BinaryPrimitives.ReadUInt32LittleEndian(zip[(at + 16)..]);

        // 0xFFFF and 0xFFFFFFFF mean the real values are in a ZIP64 record, so the numbers read
        // here cannot be trusted.
        if (count == ushort.MaxValue || start == uint.MaxValue)
        {
            // The marker of an archive whose real numbers a later record holds.
            throw new BraretorImageDocumentFormatException("The project file is a ZIP64 archive, which projects never need and are not read as.");
        }

        if (count > max)
            throw new BraretorImageDocumentFormatException($"The project holds {count} files; at most {max} are read.");

        // The records are counted as well as the stated total, since an archive may state fewer
        // entries than its directory actually holds.
        int seen = 0;

        // Each central record has a 46-byte fixed part, followed by a name, an extra field and a
        // comment. Their lengths are at offsets 28, 30 and 32. The walk stops when the record
        // signature is no longer found.
        while (start <= zip.Length - 46 && BinaryPrimitives.ReadUInt32LittleEndian(zip[(int)start..]) == 0x02014b50)
        {
            if (++seen > max)
                throw new BraretorImageDocumentFormatException($"The project holds more than {max} files; at most {max} are read.");

            ReadOnlySpan<byte> record = zip[(int)start..];
            // start is a long, so adding three 16-bit lengths cannot overflow before the bounds
            // check in the loop condition.
            start += 46 + BinaryPrimitives.ReadUInt16LittleEndian(record[28..])
                        + BinaryPrimitives.ReadUInt16LittleEndian(record[30..])
                        + BinaryPrimitives.ReadUInt16LittleEndian(record[32..]);
        }
    }

    private static string ImageOrFileName(JsonElement root, string property, bool allowDocument)
    {
        if (!root.TryGetProperty(property, out JsonElement element) || element.ValueKind != JsonValueKind.String)
            throw new BraretorImageDocumentFormatException("The project's manifest names no " + property + ".");

        string name = element.GetString()!;

        if (allowDocument)
        {
            if (name != DocumentName)
                throw new BraretorImageDocumentFormatException($"The project's manifest names '{name}' as its document; only '{DocumentName}' is read.");

            return name;
        }

        return CheckImageName(name);
    }

    private static string CheckImageName(string name)
    {
        int length = name.Length;

        // An example that passes is images/1.png, 12 characters long.
        if (length == 0 || length > MaxImageNameLength
            || !name.StartsWith(ImagesFolder, StringComparison.Ordinal)
            || !name.EndsWith(".png", StringComparison.Ordinal))
        {
            throw new BraretorImageDocumentFormatException("The project names an image '" + Shorten(name) + "'; images must be PNG files under images/.");
        }

        ReadOnlySpan<char> stem = name.AsSpan(ImagesFolder.Length, name.Length - ImagesFolder.Length - ".png".Length);

        for (int i = 0; i < stem.Length; i++)
        {
            char c = stem[i];

            if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))
                throw new BraretorImageDocumentFormatException("The project names an image '" + Shorten(name) + "'; image names may hold letters, digits, '-' and '_' only.");
        }

        return name;
    }

    private static string Shorten(string text) => text.Length > 64 ? text[..64] + "..." : text;

    private static BraretorImageBuffer DecodePng(ZipArchive zip, string name, UnpackBudget budget, BraretorProjectOptions options, CancellationToken cancellationToken)
    {
        // The PNG is read whole — the decoder takes a span — but only after the
        // header has named its size and the budgets have agreed to it: a file
        // that says it is large must never be read as though it were small.
        byte[] data = ReadEntry(zip, name, budget, budget.Remaining);

        // A PNG begins with an 8-byte signature and then a 4-byte chunk length. IHDR is the chunk
        // type at 12, width is at 16 and height at 20, all big-endian. The pixels are charged
        // before decoding allocates anything.
        if (data.Length >= 24 && BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(12)) == 0x49484452u) // IHDR
        {
            // Each side is clamped to int.MaxValue, so width * height is at most about 4.6e18 and
            // stays within a long.
            long width = Math.Min((long)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16)), int.MaxValue);
            long height = Math.Min((long)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20)), int.MaxValue);

            budget.SpendPixels(width * height, name);
        }

        try
        {
            return BraretorPngDecoder.Decode(data, new BraretorDecodeOptions { Limits = options.Limits, AutoOrient = false }, options.Allocator ?? BraretorPooledPixelAllocator.Shared, cancellationToken);
        }
        catch (BraretorImageException ex)
        {
            throw new BraretorImageDocumentFormatException("The project's image '" + name + "' could not be read: " + ex.Message, ex);
        }
    }

    private static byte[] ReadEntry(ZipArchive zip, string name, UnpackBudget budget, long max)
    {
        using Stream entry = (zip.GetEntry(name) ?? throw new BraretorImageDocumentFormatException("The project has no '" + name + "'.")).Open();
        using var memory = new MemoryStream();

        var chunk = new byte[81920];
        int read;

        while ((read = entry.Read(chunk, 0, chunk.Length)) is > 0)
        {
            // This check runs before any spending, so an oversized entry fails with its own name
            // rather than as a budget overrun.
            if (memory.Length + read > max)
                throw new BraretorImageDocumentFormatException($"The project's '{name}' unpacks to more than {max} bytes.");

            // What the budget covers is spent as the bytes are read, whatever the
            // entry claims it unpacks to: the manifest above does not.
            budget.Spend(read, name);

            memory.Write(chunk, 0, read);
        }

        return memory.ToArray();
    }

    private static async Task CopyBoundedAsync(Stream source, Stream destination, long max, string what, CancellationToken cancellationToken)
    {
        var chunk = new byte[81920];
        long total = 0;
        int read;

        while ((read = await source.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) is > 0)
        {
            total += read;

            // The running total is checked before each write, so the destination never holds more
            // than max bytes.
            if (total > max)
                throw new BraretorImageDocumentFormatException($"{what} is larger than {max} bytes.");

            destination.Write(chunk, 0, read);
        }
    }

    // What the project may unpack to, spent as it is actually unpacked rather than
    // as an entry claims, since a hostile entry may claim anything at all.
    private sealed class UnpackBudget(long bytes, long pixels)
    {
        private long _pixels = pixels;

        public long Remaining { get; private set; } = bytes;

        public void Spend(int count, string name)
        {
            Remaining -= count;

            if (Remaining < 0)
                throw new BraretorImageDocumentFormatException("The project unpacks to more than the bytes allowed; it passed the limit at '" + name + "'.");
        }

        public void SpendPixels(long count, string name)
        {
            _pixels -= count;

            if (_pixels < 0)
                throw new BraretorImageDocumentFormatException("The project's images hold more pixels than allowed together; they passed the limit at '" + name + "'.");
        }
    }
}
