namespace Extensions;

public static class DateTimeExtension
{
    public static long ToUnixMilliseconds(this DateTime date)
    {
        // The epoch has unspecified kind, so the input is not converted to UTC first.
        return (long)(date - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }

    public static long ToUnixSeconds(this DateTime date)
    {
        return (long)(date - new DateTime(1970, 1, 1)).TotalSeconds;
    }
}
