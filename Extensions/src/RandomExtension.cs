namespace Extensions;

public static class RandomExtension
{
    public static long Next16DigitLong(this Random random)
    {
        const long max = 9007199254740991L;
        // The passed-in generator is used; only a null one is replaced.
        random ??= new ();
        long result = 0L;
        do
        {
            // Loop retries until the value has exactly sixteen digits, from 1000000000000000 up to
            // below max.
            result = (long) (random.NextDouble() * (max));
        } while (result is < 1000000000000000L or >= max);

        return result;
    }
}
