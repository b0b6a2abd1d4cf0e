using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Zenrenor.Core.Library;

/// <summary>
/// Carries the user's organisational metadata in the file itself, as an XMP packet
/// inside the PNG: standard Dublin Core <c>dc:subject</c> keywords, the colour
/// <c>xmp:Label</c>, and a favourite expressed as <c>xmp:Rating</c> 5 — plus one
/// of our own, <c>snap:collections</c>.
///
/// <para>
/// XMP is chosen over PNG's own <c>Keywords</c> chunk deliberately. The XMP packet
/// is what Adobe Bridge, Lightroom, Photoshop, digiKam, exiftool and macOS Finder
/// tags all speak: a Snap file organised this way is legible to every photo tool
/// already in use, whereas an iTXt chunk would be Snap-shaped.
/// </para>
/// </summary>
public static class CaptureFileTags
{
    /// <summary>The PNG signature. Every PNG begins with these eight bytes.</summary>
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>The keyword an XMP chunk is identified by. PNG fixes nothing but the iTXt layout, so the keyword is the whole identity.</summary>
    private const string XmpKeyword = "XML:com.adobe.xmp";

    /// <summary>
    /// Readers match these vocabularies by namespace URI, not by prefix, so one changed character
    /// makes the elements invisible to other tools and to Parse.
    /// </summary>
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace X = "adobe:ns:meta/";
    private static readonly XNamespace Xmp = "http://ns.adobe.com/xap/1.0/";

    /// <summary>
    /// Our own namespace, for what XMP has no word for: the collections a capture
    /// belongs to. Inventing one is the point of the URI being embedded in every
    /// packet we write — it is how a stranger reading the file knows what this is.
    /// </summary>
    private static readonly XNamespace Snap = "https://snap.example/ns/snap/1.0/";

    /// <summary>
    /// Whether a path can carry tags. A capture is always a PNG today, so this
    /// answers true for exactly the files <see cref="Write"/> will touch.
    /// </summary>
    public static bool Supports(string path) =>
        path is not null
        && Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the tags an image file carries.
    ///
    /// <para>
    /// An image it cannot read or parse is treated as carrying none rather than
    /// as an error.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> Read(string path) => ReadAll(path).Tags;

    /// <summary>
    /// Reads all of the organisational metadata a capture file carries.
    ///
    /// <para>
    /// The no-match case returns <see cref="CaptureFileMetadata.Empty"/> rather
    /// than an error, so a file written by someone else, or never touched, simply
    /// has nothing in it — the same answer as a file that is not a PNG at all.
    /// </para>
    /// </summary>
    public static CaptureFileMetadata ReadAll(string path)
    {
        // A non-PNG path is answered without opening the file.
        if (!Supports(path))
        {
            return CaptureFileMetadata.Empty;
        }

        // Missing, locked or unreadable files all land in the catch and read as Empty. Parse
        // handles bad XML itself.
        try
        {
            var packet = FindXmpPacket(File.ReadAllBytes(path));
            // Null covers no XMP chunk, an XMP chunk with no packet bytes, and a corrupt chunk
            // structure.
            return packet is null ? CaptureFileMetadata.Empty : Parse(packet);
        }
        catch (Exception)
        {
            return CaptureFileMetadata.Empty;
        }
    }

    /// <summary>
    /// Writes tags into the file's XMP packet, keeping the rest of the metadata it
    /// already carries and leaving every chunk it did not write byte-for-byte where it was.
    ///
    /// <para>
    /// Rewrites the image rather than appending to it, because a PNG is a sequence
    /// of chunks and there is no other way to put one in place; the rewrite is
    /// chunk-wise, so the pixel data is copied and never decoded. The new file is
    /// staged beside the original and swapped in with a move, so an interruption
    /// leaves the original untouched. Returns false when there was nothing to do
    /// or the file could not be made to carry the tags, in which case it is left
    /// exactly as it was.
    /// </para>
    /// </summary>
    public static bool Write(string path, IReadOnlyList<string> tags)
    {
        // A null path is not thrown on here: ReadAll gives Empty, and WriteAll then returns false.
        ArgumentNullException.ThrowIfNull(tags);

        // Everything the file already carries, rewritten with only the tags changed.
        return WriteAll(path, ReadAll(path) with { Tags = tags });
    }

    /// <summary>
    /// Writes all of the organisational metadata into the file's XMP packet, leaving
    /// every chunk it did not write byte-for-byte where it was.
    ///
    /// <para>
    /// All four facts go in one packet so they are written — and re-read on later
    /// launches — together, rather than the tags being one packet and everything else
    /// in sidecar columns that a freshly built or imported index would not carry.
    /// </para>
    /// </summary>
    public static bool WriteAll(string path, CaptureFileMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        if (!Supports(path))
        {
            return false;
        }

        try
        {
            // If the file cannot be read this is Empty, so asking for empty metadata returns false
            // without touching the file.
            var onDisk = ReadAll(path);
            // Normalised once and then trusted: the packet is built from exactly
            // what is compared against the file, so nothing that merely differs
            // in form (case, stray inner whitespace) can force a pointless rewrite.
            var wanted = metadata with { Tags = Normalise(metadata.Tags), Collections = Normalise(metadata.Collections) };
            // The on-disk side is only trimmed, not de-duplicated. A file holding "a" and "A"
            // counts 2 against the normalised 1, so it is rewritten in the distinct form.
            if (Matches(onDisk, wanted))
            {
                // Saving it again, unchanged, must not rewrite a file it does not need to.
                return false;
            }

            // The extension check alone is not proof; the bytes must carry the signature too.
            var source = File.ReadAllBytes(path);
            if (!LooksLikePng(source))
            {
                return false;
            }

            var rewritten = Rewrite(source, wanted);

            // Staged beside the original on the same volume, so the swap is a move
            // and never a copy.
            var temp = path + ".tagtmp";
            // An existing staging file of the same name is overwritten.
            File.WriteAllBytes(temp, rewritten);
            // The original is replaced only here. Any exception before this point leaves it as it
            // was.
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            // The staging file is removed whether or not it was ever written.
            TryDelete(path + ".tagtmp");
            return false;
        }
    }

    /// <summary>
    /// A file that is only the signature, with no chunks, does not count.
    /// </summary>
    private static bool LooksLikePng(byte[] bytes) =>
        bytes.Length > PngSignature.Length && bytes.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature);

    /// <summary>
    /// Copies the chunks through, dropping any existing XMP chunk and writing a fresh
    /// one ahead of the first <c>IDAT</c> (or <c>IEND</c>). The signature and the
    /// <c>IHDR</c> come first and the pixel data follows, so the packet always lands in between.
    /// </summary>
    private static byte[] Rewrite(byte[] bytes, CaptureFileMetadata metadata)
    {
        // The extra 1024 bytes is headroom for the new packet, so the stream rarely has to grow.
        using var output = new MemoryStream(bytes.Length + 1024);
        output.Write(PngSignature);

        var offset = PngSignature.Length;
        var written = false;
        // Each chunk needs 8 bytes of header, the length and the type, before its length can be
        // trusted.
        while (offset + 8 <= bytes.Length)
        {
            var length = ReadBigEndian(bytes, offset);
            var type = Encoding.ASCII.GetString(bytes, offset + 4, 4);
            // This is long arithmetic so a huge length cannot wrap. For example, 8 + 8 +
            // 2147483647 + 4 would overflow an int.
            var end = offset + 8L + length + 4;
            // A negative length means the top bit was set, which PNG forbids.
            if (length < 0 || end > bytes.Length)
            {
                // A chunk that overruns the file is corrupt; nothing past it is copied.
                break;
            }

            // Any existing XMP chunk is dropped wherever it sits, even after the pixel data, so
            // the file never ends up with two.
            var isXmp = type == "iTXt" && KeywordOf(bytes, offset + 8, length) == XmpKeyword;
            // The packet is inserted exactly once, before the first IDAT or IEND. A file that
            // breaks off before either gets no new packet.
            if (!written && (type == "IDAT" || type == "IEND"))
            {
                // Empty metadata writes no chunk, so clearing everything removes the XMP chunk
                // rather than leaving an empty one.
                if (!metadata.IsEmpty)
                {
                    WriteChunk(output, "iTXt", BuildXmpChunkData(metadata));
                }
                written = true;
            }

            if (!isXmp)
            {
                // The chunk is copied with its length, type, data and CRC, exactly as it was.
                output.Write(bytes, offset, (int)(end - offset));
            }

            // The cast is safe because the check above keeps end within the array.
            offset = (int)end;
            // Anything after IEND is not copied.
            if (type == "IEND")
            {
                break;
            }
        }

        return output.ToArray();
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        var typeBytes = Encoding.ASCII.GetBytes(type);
        // The length counts the data only, not the type or the CRC.
        WriteBigEndian(output, data.Length);
        output.Write(typeBytes);
        output.Write(data);

        // The CRC covers the type and the data but not the length.
        WriteBigEndian(output, (int)Crc32.Of(typeBytes, data));
    }

    /// <summary>
    /// An uncompressed, untranslated iTXt chunk: keyword, the three flag bytes, and
    /// the packet as UTF-8 XML.
    ///
    /// <para>
    /// Uncompressed because an XMP packet is a few hundred bytes; compressing the
    /// smallest chunk in the file would buy nothing and cost an inflate in every
    /// reader that has to read it.
    /// </para>
    /// </summary>
    private static byte[] BuildXmpChunkData(CaptureFileMetadata metadata)
    {
        using var output = new MemoryStream();
        // This layout must stay in step with FindXmpPacket, which skips the keyword plus five
        // bytes.
        output.Write(Encoding.ASCII.GetBytes(XmpKeyword));
        output.WriteByte(0);   // Keyword terminator.
        output.WriteByte(0);   // Uncompressed.
        output.WriteByte(0);   // No compression method.
        output.WriteByte(0);   // No language.
        output.WriteByte(0);   // No translated keyword.
        output.Write(Encoding.UTF8.GetBytes(BuildXmpPacket(metadata)));
        return output.ToArray();
    }

    private static string? KeywordOf(byte[] bytes, int dataStart, int dataLength)
    {
        // Clamped so a data length that runs past the array never reads beyond it.
        var dataEnd = Math.Min(dataStart + dataLength, bytes.Length);
        for (var index = dataStart; index < dataEnd; index++)
        {
            if (bytes[index] == 0)
            {
                return Encoding.ASCII.GetString(bytes, dataStart, index - dataStart);
            }
        }
        // No NUL inside the data means the chunk has no keyword, so it never matches.
        return null;
    }

    private static string? FindXmpPacket(byte[] bytes)
    {
        // Without the signature, nothing is read as chunks.
        if (!LooksLikePng(bytes))
        {
            return null;
        }

        var offset = PngSignature.Length;
        while (offset + 8 <= bytes.Length)
        {
            var length = ReadBigEndian(bytes, offset);
            var type = Encoding.ASCII.GetString(bytes, offset + 4, 4);
            var dataStart = offset + 8;
            var dataEnd = (long)dataStart + length;
            // Unlike Rewrite, this also requires the 4 CRC bytes to be present. A damaged chunk
            // stops the scan and yields no packet at all.
            if (length < 0 || dataEnd + 4 > bytes.Length)
            {
                return null;
            }

            if (type == "iTXt" && KeywordOf(bytes, dataStart, length) == XmpKeyword)
            {
                // keyword NUL, compression flag, method, language NUL, translated NUL.
                var packetStart = dataStart + XmpKeyword.Length + 5;
                // For the 17-character keyword, the packet starts 22 bytes into the data. A
                // 22-byte chunk therefore has length 0 and is passed over.
                var packetLength = dataStart + length - packetStart;
                if (packetLength > 0)
                {
                    return Encoding.UTF8.GetString(bytes, packetStart, packetLength);
                }
            }

            // The CRC is skipped, not checked.
            offset = (int)dataEnd + 4;
            if (type == "IEND")
            {
                break;
            }
        }
        return null;
    }

    /// <summary>
    /// Big-endian, signed. PNG's most significant bit is always clear — a length
    /// over <c>int.MaxValue</c> is forbidden — so signedness never changes the answer.
    /// </summary>
    private static int ReadBigEndian(byte[] bytes, int offset) =>
        (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];

    /// <summary>
    /// Most significant byte first. The casts keep the low 8 bits, so a CRC cast to int keeps its
    /// bit pattern.
    /// </summary>
    private static void WriteBigEndian(Stream output, int value)
    {
        output.WriteByte((byte)(value >> 24));
        output.WriteByte((byte)(value >> 16));
        output.WriteByte((byte)(value >> 8));
        output.WriteByte((byte)value);
    }

    /// <summary>
    /// <c>dc:subject</c>, the optional <c>xmp:Label</c> and <c>xmp:Rating</c>, and
    /// <c>snap:collections</c>: everything Snap itself writes, and nothing of anyone
    /// else's. The <c>xpacket</c> wrapper is what tells a scanner where the packet is.
    /// </summary>
    private static string BuildXmpPacket(CaptureFileMetadata metadata)
    {
        // The xmlns attributes fix the prefixes as dc, xmp and snap. Without them LINQ to XML
        // would invent prefixes such as p1.
        var description = new XElement(
            Rdf + "Description",
            new XAttribute(Rdf + "about", string.Empty),
            new XAttribute(XNamespace.Xmlns + "dc", Dc.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "xmp", Xmp.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "snap", Snap.NamespaceName));

        // An absent element reads back as an empty list, so omitting it keeps the round trip
        // exact.
        if (metadata.Tags.Count > 0)
        {
            description.Add(new XElement(Dc + "subject",
                new XElement(Rdf + "Bag", metadata.Tags.Select(t => new XElement(Rdf + "li", t)))));
        }

        // The enum member name is what is written, and Parse reads it back by name. Renaming a
        // member changes both new files and how existing ones read.
        if (metadata.Flag != ColourFlag.None)
        {
            description.Add(new XElement(Xmp + "Label", metadata.Flag.ToString()));
        }

        // The whole packet is replaced on write, so a rating another tool wrote is not kept when
        // Favourite is false.
        if (metadata.Favourite)
        {
            // The convention every photo cataloguer agrees on: five stars is the
            // top of the ratings scale.
            description.Add(new XElement(Xmp + "Rating", "5"));
        }

        if (metadata.Collections.Count > 0)
        {
            description.Add(new XElement(Snap + "collections",
                new XElement(Rdf + "Bag", metadata.Collections.Select(c => new XElement(Rdf + "li", c)))));
        }

        // x:xmpmeta wrapping rdf:RDF is the nesting XMP readers look for.
        var document = new XElement(
            X + "xmpmeta",
            new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
            new XElement(Rdf + "RDF",
                new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName),
                description));

        // The header and trailer are fixed text and must stay exactly as written. The element's
        // ToString adds no XML declaration between them.
        return "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n"
             + document
             + "\n<?xpacket end=\"w\"?>";
    }

    /// <summary>
    /// Bag searches at any depth under its container, trims each value and drops blanks, but does
    /// not de-duplicate.
    /// </summary>
    internal static CaptureFileMetadata Parse(string packet)
    {
        // Every string in a Bag is an <rdf:li>, whatever the Bag holds — the
        // collections vocabulary says so exactly as Dublin Core does.
        IReadOnlyList<string> Bag(XDocument document, XName container) =>
            document.Descendants(container)
                .Descendants(Rdf + "li")
                .Select(li => li.Value.Trim())
                .Where(v => v.Length > 0)
                .ToList();

        try
        {
            // The xpacket processing instructions are legal around the root element, so the
            // wrapper parses with the document.
            var document = XDocument.Parse(packet);

            // The label is a string; anything that does not name a colour means the
            // user turned the flag off, which is what ColourFlag.None is for. A rating
            // is a number, and five stars is the whole of the convention.
            var flag = ColourFlag.None;
            var label = document.Descendants(Xmp + "Label").FirstOrDefault()?.Value.Trim();
            // The match is case-insensitive, so "red" and "Red" read alike.
            if (label is not null) Enum.TryParse(label, ignoreCase: true, out flag);
            // A missing or non-numeric Rating is not a favourite. Rating 4 from another tool reads
            // as false, and 5 or above reads as true.
            var favourite = int.TryParse(
                document.Descendants(Xmp + "Rating").FirstOrDefault()?.Value.Trim(), out var rating)
                && rating >= 5;

            return new CaptureFileMetadata
            {
                Tags = Bag(document, Dc + "subject"),
                Flag = flag,
                Favourite = favourite,
                Collections = Bag(document, Snap + "collections"),
            };
        }
        catch (XmlException)
        {
            // Not an XMP packet we can read — some other tool's, or damaged. Treated
            // as carrying nothing, exactly as an unreadable file is.
            return CaptureFileMetadata.Empty;
        }
    }

    /// <summary>
    /// Tags as written into the file: trimmed, non-empty, and case-insensitively
    /// distinct — first occurrence wins, so the order the user chose survives the trip.
    /// </summary>
    private static IReadOnlyList<string> Normalise(IReadOnlyList<string> tags)
    {
        // The first spelling wins. For example, [" Alpha", "alpha", "", "Beta"] becomes ["Alpha",
        // "Beta"], and null entries are skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<string>(tags.Count);
        foreach (var raw in tags)
        {
            var tag = raw?.Trim();
            if (!string.IsNullOrEmpty(tag) && seen.Add(tag))
            {
                kept.Add(tag);
            }
        }
        return kept;
    }

    /// <summary>
    /// Only the four facts Snap writes are compared. Content the packet holds beyond them never
    /// forces or prevents a rewrite.
    /// </summary>
    private static bool Matches(CaptureFileMetadata onDisk, CaptureFileMetadata wanted) =>
        onDisk.Flag == wanted.Flag
        && onDisk.Favourite == wanted.Favourite
        && Same(onDisk.Tags, wanted.Tags)
        && Same(onDisk.Collections, wanted.Collections);

    /// <summary>
    /// Order-insensitive: tags are a set, and a file that lists <c>beta</c> before
    /// <c>alpha</c> holds the same information as one that lists <c>alpha</c> first.
    /// </summary>
    private static bool Same(IReadOnlyList<string> a, IReadOnlyList<string> b) =>
        a.Count == b.Count
        && a.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .SequenceEqual(b.OrderBy(x => x, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // Best-effort clean-up of a staging file; nothing to report to.
        }
    }

    /// <summary>CRC-32, the checksum PNG applies to every chunk.</summary>
    internal static class Crc32
    {
        /// <summary>
        /// Built once, when the type is first used.
        /// </summary>
        private static readonly uint[] Table = Build();

        /// <summary>
        /// This computes the CRC of first followed by second without joining them into one array.
        /// The all-ones start and final inversion are part of CRC-32.
        /// </summary>
        public static uint Of(byte[] first, byte[] second)
        {
            var crc = 0xFFFF_FFFFu;
            foreach (var bytes in new[] { first, second })
            {
                foreach (var value in bytes)
                {
                    crc = Table[(crc ^ value) & 0xFF] ^ (crc >> 8);
                }
            }
            return crc ^ 0xFFFF_FFFFu;
        }

        private static uint[] Build()
        {
            // Reflected polynomial 0xEDB88320, as PNG uses.
            var table = new uint[256];
            for (uint index = 0; index < 256; index++)
            {
                var value = index;
                for (var bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? 0xEDB8_8320u ^ (value >> 1) : value >> 1;
                }
                table[index] = value;
            }
            return table;
        }
    }
}
