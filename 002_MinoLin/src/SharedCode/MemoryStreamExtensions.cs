/*
 * Shrinks a stream's capacity to its length, dropping unused buffer space.
 */
namespace SharedCode;

public static class MemoryStreamExtensions
{
    public static void ReleaseUnused(this MemoryStream source) => source.Capacity = (int)source.Length;
}
