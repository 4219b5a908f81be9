namespace SharedCode;

public static class ByteExtensions
{
    /// <summary>
    /// True when bit <paramref name="bit"/> (0 is the lowest) is set.
    /// </summary>
    public static bool GetBit(this byte value, int bit) => (value & (1 << bit)) != 0;

    /// <summary>
    /// The value with bit <paramref name="bit"/> set or cleared.
    /// </summary>
    public static byte SetBit(this byte value, int bit, bool set) =>
        set ? (byte)(value | (1 << bit)) : (byte)(value & ~(1 << bit));
}
