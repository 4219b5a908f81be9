/*
 * Holds one process-wide flag that can be read and set from anywhere.
 */
namespace MinoLin;

public static class AllariaSettings
{
    public static bool UseContextPost { get; set; }
}
