/*
 * Converts strings to bytes, streams and Guids and back, using UTF-8 unless an encoding is given;
 * each returned stream wraps the encoded byte array.
 */
using System.Text;

namespace SharedCode;

public static class StringExtensions
{
    public static MemoryStream ToMemoryStream(this string source) => ToMemoryStream(source, Encoding.UTF8);

    public static Guid ToGuid(this string source) => new(source);

    public static MemoryStream ToMemoryStream(this string source, Encoding encoding)
    {
        var bytes = encoding.GetBytes(source);
        return new MemoryStream(bytes);
    }

    public static byte[] ToByteArray(this string source) => Encoding.UTF8.GetBytes(source);

    public static string FromByteArray(ref byte[] bytes) => Encoding.UTF8.GetString(bytes, 0, bytes.Length);
}
