/*
 * Small shared helpers for address parsing, hex formatting and a process-wide buffer pool.
 */
using System.ServiceModel.Channels;

namespace SharedCode;

public static class Helpers
{
    /// <summary>
    /// Returns true for "host", which keeps the default port, and for "host:port" with a port that
    /// parses. More than one separator returns false. A port that fails to parse also returns false
    /// and leaves port at 0.
    /// </summary>
    public static bool SplitIPaddress(string? inputString, out string ipAddress, out int port, char separator = ':')
    {
        port = 45000; // default
        ipAddress = string.Empty;

        if (string.IsNullOrEmpty(inputString))
            return false; // input string is null or empty

        var parts = inputString.Split(separator);

        if (parts.Length == 0 || parts.Length > 2)
            return false; // invalid format, should be either "ip" or "ip:port"

        if (parts.Length >= 1)
            ipAddress = parts[0];

        return parts.Length != 2 || int.TryParse(parts[1], out port); // parsing successful
    }

    public static string ByteArrayToHex(this byte[] bytes)
    {
        var c = new char[bytes.Length * 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i] >> 4;
            // Branch-free hex digit: (b - 10) >> 31 is -1 when b is below 10, which masks in -7,
            // so 55 + b - 7 gives '0' to '9'. Otherwise the term is 0, and 55 + b gives 'A' to
            // 'F'. For example, 0x3 gives 51 ('3') and 0xB gives 66 ('B').
            c[i * 2] = (char)(55 + b + ((b - 10 >> 31) & -7));
            b = bytes[i] & 0xF;
            c[i * 2 + 1] = (char)(55 + b + ((b - 10 >> 31) & -7));
        }
        return new string(c);
    }

    public static readonly BufferManager ByteDatabuf = BufferManager.CreateBufferManager(5000000, 2000000);
}
