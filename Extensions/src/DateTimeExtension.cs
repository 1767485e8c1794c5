namespace Extensions;

public static class DateTimeExtension
{
    public static long ToUnixMilliseconds(this DateTime date)
    {
        // A local time is converted to UTC first; an unspecified one is taken as UTC.
        return (long)((date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date) - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }

    public static long ToUnixSeconds(this DateTime date)
    {
        return (long)((date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date) - new DateTime(1970, 1, 1)).TotalSeconds;
    }
}
