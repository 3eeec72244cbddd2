using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RadSend.Services;

// One element of a little endian data set or item. Vr is null in implicit VR data and for the
// item tags (FFFE,xxxx). The value of an element of undefined length holds its items (or an
// item's elements), without the closing delimitation item.
internal readonly record struct DicomElement(uint Tag, string? Vr, ReadOnlyMemory<byte> Value, bool UndefinedLength);

// A file in the DICOM file format (PS3.10): 128-byte preamble, "DICM", the file meta group in
// explicit VR little endian, then the data set in the file's own transfer syntax. The scanner
// and the sender both read files here.
internal sealed class DicomFile
{
    public const string ImplicitLittleEndian = "1.2.840.10008.1.2";
    public const string ExplicitLittleEndian = "1.2.840.10008.1.2.1";
    private const string DeflatedLittleEndian = "1.2.840.10008.1.2.1.99";
    private const uint StudyInstanceUidTag = 0x0020000D;
    private const uint UndefinedLength = 0xFFFFFFFF;

    // VRs whose explicit header has two reserved bytes and a 4-byte length (PS3.5 7.1.2).
    private static readonly string[] LongVrs = ["OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV"];

    public required string SopClassUid { get; init; }
    public required string SopInstanceUid { get; init; }
    public required string TransferSyntaxUid { get; init; }

    // The data set as stored: the file without its preamble and meta group.
    public required ReadOnlyMemory<byte> DataSet { get; init; }

    public static bool IsUncompressed(string syntax) => syntax is ImplicitLittleEndian or ExplicitLittleEndian;

    public static DicomFile Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 132 || Encoding.ASCII.GetString(bytes, 128, 4) != "DICM")
            throw new InvalidDataException("not a DICOM file");

        var meta = new Dictionary<uint, string>();
        var pos = 132;
        while (pos + 8 <= bytes.Length && BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(pos)) == 0x0002)
        {
            (var element, pos) = ReadElement(bytes, pos, explicitVr: true);
            meta[element.Tag] = Text(element.Value);
        }

        string Meta(uint tag) => meta.TryGetValue(tag, out var value) && value.Length > 0
            ? value
            : throw new InvalidDataException($"file meta has no ({tag >> 16:X4},{tag & 0xFFFF:X4})");
        return new()
        {
            SopClassUid = Meta(0x00020002),
            SopInstanceUid = Meta(0x00020003),
            TransferSyntaxUid = Meta(0x00020010),
            DataSet = bytes.AsMemory(pos),
        };
    }

    // The Study Instance UID (0020,000D) of the data set, or null when it has none. Deflated data
    // is inflated first; every other syntax here has an explicit or implicit little endian data set.
    public string? StudyInstanceUid()
    {
        var data = DataSet;
        if (TransferSyntaxUid == DeflatedLittleEndian)
        {
            using var inflated = new MemoryStream();
            using (var deflate = new DeflateStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress))
                deflate.CopyTo(inflated);
            data = inflated.ToArray();
        }

        foreach (var element in Elements(data, TransferSyntaxUid != ImplicitLittleEndian))
        {
            if (element.Tag == StudyInstanceUidTag) return Text(element.Value) is { Length: > 0 } uid ? uid : null;
            if (element.Tag > StudyInstanceUidTag) break;
        }
        return null;
    }

    public static IEnumerable<DicomElement> Elements(ReadOnlyMemory<byte> data, bool explicitVr)
    {
        for (var pos = 0; pos < data.Length;)
        {
            (var element, pos) = ReadElement(data, pos, explicitVr);
            yield return element;
        }
    }

    // Reads the element at pos; returns it and the position after it. An element of undefined
    // length runs up to its delimitation item: (FFFE,E0DD) after a sequence's items, (FFFE,E00D)
    // after an item's elements. The items of an explicit UN are implicit (PS3.5 6.2.2).
    public static (DicomElement element, int next) ReadElement(ReadOnlyMemory<byte> data, int pos, bool explicitVr)
    {
        var span = data.Span;
        var tag = (uint)BinaryPrimitives.ReadUInt16LittleEndian(span[pos..]) << 16
                  | BinaryPrimitives.ReadUInt16LittleEndian(span[(pos + 2)..]);
        string? vr = null;
        uint length;
        if (explicitVr && tag >> 16 != 0xFFFE)
        {
            vr = Encoding.ASCII.GetString(span.Slice(pos + 4, 2));
            var longVr = LongVrs.Contains(vr);
            length = longVr ? BinaryPrimitives.ReadUInt32LittleEndian(span[(pos + 8)..])
                : BinaryPrimitives.ReadUInt16LittleEndian(span[(pos + 6)..]);
            pos += longVr ? 12 : 8;
        }
        else
        {
            length = BinaryPrimitives.ReadUInt32LittleEndian(span[(pos + 4)..]);
            pos += 8;
        }

        if (length != UndefinedLength)
            return (new(tag, vr, data.Slice(pos, checked((int)length)), false), pos + (int)length);

        var contentExplicit = explicitVr && vr != "UN";
        for (var end = pos; ;)
        {
            var (inner, next) = ReadElement(data, end, contentExplicit);
            if (inner.Tag is 0xFFFEE00D or 0xFFFEE0DD)
                return (new(tag, vr, data[pos..end], true), next);
            end = next;
        }
    }

    // Re-encodes an uncompressed data set in the other little endian syntax, keeping every
    // element's tag and value bytes. Explicit to implicit drops the VRs; implicit to explicit
    // writes UN (PS3.5 6.2.2), or SQ for an element of undefined length. Sequences and items are
    // written with undefined length and their contents re-encoded the same way; group lengths
    // (gggg,0000) are left out, since the lengths change.
    public static byte[] Transcode(ReadOnlyMemory<byte> dataSet, bool toExplicit)
    {
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        Transcode(writer, dataSet, !toExplicit, toExplicit);
        writer.Flush();
        return output.ToArray();
    }

    private static void Transcode(BinaryWriter writer, ReadOnlyMemory<byte> data, bool fromExplicit, bool toExplicit)
    {
        foreach (var element in Elements(data, fromExplicit))
        {
            if ((element.Tag & 0xFFFF) == 0) continue;
            var sequence = element.Vr == "SQ" || element.UndefinedLength;
            writer.Write((ushort)(element.Tag >> 16));
            writer.Write((ushort)element.Tag);
            if (toExplicit) writer.Write(Encoding.ASCII.GetBytes(sequence ? "SQ\0\0" : "UN\0\0"));
            if (!sequence)
            {
                writer.Write(element.Value.Length);
                writer.Write(element.Value.Span);
                continue;
            }

            writer.Write(UndefinedLength);
            foreach (var item in Elements(element.Value, fromExplicit && element.Vr != "UN"))
            {
                writer.Write(0xE000FFFE);
                writer.Write(UndefinedLength);
                Transcode(writer, item.Value, fromExplicit && element.Vr != "UN", toExplicit);
                writer.Write(0xE00DFFFE);
                writer.Write(0);
            }
            writer.Write(0xE0DDFFFE);
            writer.Write(0);
        }
    }

    public static string Text(ReadOnlyMemory<byte> value) => Encoding.ASCII.GetString(value.Span).TrimEnd('\0', ' ');
}
