/*
 * Returns a fixed earliest date and ignores the DateTime it is called on.
 */
namespace SharedCode;

public static class DateTimeExtensions
{
    public static DateTime SqlMinValue(this DateTime sqlDateTime) => new (1753, 1, 1, 0, 0, 0);
}
