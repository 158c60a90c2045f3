namespace Signal.Server.Services;

/// <summary>Чистая математика «следующей даты» для periodicity=custom-days:
/// ближайший из выбранных дней недели после последней отправки (или создания),
/// в то же время суток; пропущенные дни считаются, но не накапливаются.</summary>
public static class CustomDaysSchedule
{
    /// <returns>(next, skippedSendWindows) или null, если маска недопустима.</returns>
    public static (DateTime next, int skipped)? Next(DateTime from, int mask, DateTime now)
    {
        if (!DaysOfWeekMask.IsValid(mask))
        {
            return null;
        }
        var candidate = from.AddDays(1);
        var skipped = 0;
        for (var hops = 0; hops < 3700; hops++) // около 10 лет
        {
            if (DaysOfWeekMask.Contains(mask, candidate.DayOfWeek))
            {
                if (candidate > now)
                {
                    return (candidate, skipped);
                }
                skipped++;
            }
            candidate = candidate.AddDays(1);
        }
        return null;
    }
}
