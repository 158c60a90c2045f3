/*
 * Converts between ISO day numbers 1..7 and a seven-bit mask in which day d sets bit d-1. It also
 * tests a DayOfWeek against such a mask.
 */
namespace Signal.Server.Services;

/// <summary>Битовая маска дней недели под custom-days:
/// бит 0 = пн, … бит 6 = вс (как ISO 8601).</summary>
public static class DaysOfWeekMask
{
    public const int FullWeek = 127;

    /// <summary>
    /// .NET numbers Sunday as 0. Mapping it to 7 keeps Monday..Saturday at 1..6, so Sunday uses bit
    /// 6, which is mask 64.
    /// </summary>
    public static int IsoOf(DayOfWeek day) => day == DayOfWeek.Sunday ? 7 : (int)day;

    public static bool IsValid(int mask) => mask > 0 && mask <= FullWeek;

    public static bool Contains(int mask, DayOfWeek day) => (mask & (1 << (IsoOf(day) - 1))) != 0;

    /// <summary>
    /// Rejects any day outside 1..7 and any duplicate, and resets mask to 0 on failure. An empty
    /// sequence also fails, because the mask stays 0.
    /// </summary>
    public static bool TryToMask(IEnumerable<int> isoDays, out int mask)
    {
        mask = 0;
        foreach (var d in isoDays)
        {
            if (d < 1 || d > 7)
            {
                mask = 0;
                return false;
            }
            var bit = 1 << (d - 1);
            if ((mask & bit) != 0) // дубль
            {
                mask = 0;
                return false;
            }
            mask |= bit;
        }
        return mask != 0;
    }

    public static int ToMask(IEnumerable<int> isoDays) =>
        TryToMask(isoDays, out var m) ? m : throw new ArgumentException("Дни недели: значения 1..7 без дублей", nameof(isoDays));

    /// <summary>
    /// Returns days in ascending order. For example, mask 5 gives [1, 3].
    /// </summary>
    public static List<int> ToIsoDays(int mask)
    {
        var d = new List<int>();
        for (var i = 1; i <= 7; i++)
        {
            if ((mask & (1 << (i - 1))) != 0)
            {
                d.Add(i);
            }
        }
        return d;
    }
}
