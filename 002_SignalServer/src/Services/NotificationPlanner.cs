using System.Globalization;
using Signal.Server.Models;

namespace Signal.Server.Services;

public enum PlanMode { Legacy, Dates, Days }

/// <summary>
/// Раскладывает запрос на вхождения: без дат и дней — одно уведомление на ScheduledAt (Legacy);
/// даты × времена — серия (Dates); дни недели × времена — серия CustomDays (Days), где первый
/// запуск каждого времени — ближайший выбранный день после «сейчас».
/// </summary>
public static class NotificationPlanner
{
    public record PlanResult(bool Ok, string? Error, PlanMode Mode, List<DateTime> Occurrences, int? DaysOfWeekMask);

    private static PlanResult Fail(string error) => new(false, error, PlanMode.Legacy, new(), null);

    public static PlanResult Plan(List<string>? times, List<string>? dates, List<int>? daysOfWeek,
        Recurrence recurrence, DateTime now)
    {
        var hasDates = dates is { Count: > 0 };
        var hasDays = daysOfWeek is { Count: > 0 };

        if (!hasDates && !hasDays)
            return recurrence == Recurrence.CustomDays
                ? Fail("Для повторения по дням недели выберите дни")
                : new(true, null, PlanMode.Legacy, new(), null);
        if (hasDates && hasDays)
            return Fail("Укажите либо даты, либо дни недели");

        var parsedTimes = new List<TimeSpan>();
        foreach (var t in times ?? new List<string>())
        {
            if (!TimeSpan.TryParseExact(t?.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var ts))
                return Fail($"Некорректное время «{t}» (нужно ЧЧ:ММ)");
            parsedTimes.Add(ts);
        }
        if (parsedTimes.Count == 0)
            return Fail("Укажите хотя бы одно время отправки");
        parsedTimes = parsedTimes.Distinct().Order().ToList();

        if (hasDays)
        {
            if (!DaysOfWeekMask.TryToMask(daysOfWeek!, out var mask))
                return Fail("Дни недели: значения 1..7 без повторов");
            // Первый запуск: ближайший выбранный день (начиная с сегодня) позже «сейчас».
            var firsts = parsedTimes
                .Select(t => CustomDaysSchedule.Next(now.Date.AddDays(-1) + t, mask, now)!.Value.next)
                .Order().ToList();
            return new(true, null, PlanMode.Days, firsts, mask);
        }

        var occurrences = new List<DateTime>();
        foreach (var d in dates!)
        {
            if (!DateTime.TryParseExact(d?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                return Fail($"Некорректная дата «{d}» (нужно ГГГГ-ММ-ДД)");
            foreach (var t in parsedTimes)
            {
                if (day + t <= now)
                    return Fail($"Дата и время {day + t:dd.MM.yyyy HH:mm} уже прошли");
                occurrences.Add(day + t);
            }
        }
        return new(true, null, PlanMode.Dates, occurrences.Distinct().Order().ToList(), null);
    }
}
