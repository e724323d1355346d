// Stands in for the SAT portal's captcha: a random six-digit code drawn as a small grey PNG with a
// 5x7 bitmap font, checked on sign-in against the code of the session.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace StandIn.Sat;

public static class Captcha
{
    // Rows of the digits 0-9, five bits each (bit 4 = leftmost pixel), seven rows per digit.
    private static readonly byte[] Font = Convert.FromHexString(
        "0E11131519110E" + "040C040404040E" + "0E11010204081F" + "1F02040201110E" + "02060A121F0202" +
        "1F101E0101110E" + "0608101E11110E" + "1F010204080808" + "0E11110E11110E" + "0E11110F01020C");
    private const int Scale = 4;

    public static string NewCode() => string.Concat(Enumerable.Range(0, 6).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));

    public static byte[] Png(string code)
    {
        int width = (code.Length * 6 + 3) * Scale, height = 11 * Scale;
        var pixels = new byte[height, width];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++) pixels[y, x] = 235;
        for (var c = 0; c < code.Length; c++)
            for (var row = 0; row < 7; row++)
                for (var col = 0; col < 5; col++)
                    if ((Font[(code[c] - '0') * 7 + row] >> (4 - col) & 1) == 1)
                        for (var dy = 0; dy < Scale; dy++)
                            for (var dx = 0; dx < Scale; dx++) pixels[(row + 2) * Scale + dy, (c * 6 + 2 + col) * Scale + dx] = 40;
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            for (var y = 0; y < height; y++)
            {
                z.WriteByte(0);
                for (var x = 0; x < width; x++) z.WriteByte(pixels[y, x]);
            }
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // 8-bit greyscale, no interlace
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        png.Write(length);
        png.Write(body);
        var crc = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(body));
        png.Write(crc);
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
