/*
 * Creates, edits and cancels scheduled notifications, reporting validation failures through
 * outcome records instead of exceptions. Creation trims and checks the title, asks
 * NotificationPlanner for a plan, then inserts either one row (Legacy mode) or one row per planned
 * occurrence, all sharing a fresh SeriesId, together with an EventLog entry. Editing changes a
 * single row, and only while it is still Scheduled. Cancellation reads an anchor row and, inside a
 * transaction, cancels the still-Scheduled rows of its series (or the anchor alone) and logs the
 * result.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Signal.Server.Api;
using Signal.Server.Data;
using Signal.Server.Models;

namespace Signal.Server.Services;

public static class NotificationWriteService
{
    /// <summary>
    /// On failure Ok is false, Error holds the message, Id and Count are 0 and SeriesId is null; on
    /// success Id is the first inserted row and Count the number of rows written.
    /// </summary>
    public record CreateOutcome(bool Ok, string? Error, int Id, string? SeriesId, int Count);
    /// <summary>
    /// Found separates an unknown id (Found false, Error null) from an edit that was refused (Found
    /// true, Ok false, Error set).
    /// </summary>
    public record UpdateOutcome(bool Found, bool Ok, string? Error);
    public record CancelSeriesOutcome(int Cancelled, List<int> CancelledIds, string? Title);

    public static async Task<CreateOutcome> CreateAsync(
        AppDb db, ApiEndpoints.NotificationRequest req, DateTime now, CancellationToken ct = default)
    {
        // A null title becomes empty, and trimming first means a whitespace-only title is rejected
        // by the check below.
        var title = (req.Title ?? "").Trim();
        var body = (req.Body ?? "").Trim();

        if (string.IsNullOrWhiteSpace(title))
            return new(false, "Укажите название", 0, null, 0);

        // The planner's Error is passed back unchanged, so every schedule validation message comes
        // from the planner.
        var plan = NotificationPlanner.Plan(
            req.ScheduledTimes, req.ScheduledDates, req.DaysOfWeek,
            req.Recurrence, now);
        if (!plan.Ok)
            return new(false, plan.Error, 0, null, 0);

        // TargetIds хранится в БД JSON-строкой.
        var targetIds = JsonSerializer.Serialize(req.TargetIds ?? new List<int>());

        // Одна запись.
        if (plan.Mode == PlanMode.Legacy)
        {
            // Legacy uses req.ScheduledAt directly, not the plan; it gets a 32-hex-digit "N" GUID
            // as SeriesId only when Recurrence is not None.
            var n = new Notification
            {
                Title = title, Body = body, ScheduledAt = req.ScheduledAt,
                DisplayMode = req.DisplayMode, Priority = req.Priority,
                TargetType = req.TargetType, TargetIds = targetIds,
                Recurrence = req.Recurrence,
                SeriesId = req.Recurrence == Recurrence.None ? null : Guid.NewGuid().ToString("N"),
            };
            db.Notifications.Add(n);
            db.Events.Add(new EventLog { Type = "created",
                Message = $"Запланировано уведомление «{n.Title}» на {n.ScheduledAt:dd.MM.yyyy HH:mm}" });
            // Id is filled in by the database during the save, so it is read only after this call.
            await db.SaveChangesAsync(ct);
            return new(true, null, n.Id, n.SeriesId, 1);
        }

        // Серия: все вхождения с одним SeriesId.
        var seriesId = Guid.NewGuid().ToString("N");
        // In Days mode each row keeps CustomDays and the weekday mask; in other series modes each
        // row is a one-off (Recurrence.None) linked to the others only by the shared SeriesId.
        var rows = plan.Occurrences.Select(at => new Notification
        {
            Title = title, Body = body, ScheduledAt = at,
            DisplayMode = req.DisplayMode, Priority = req.Priority,
            TargetType = req.TargetType, TargetIds = targetIds,
            Recurrence = plan.Mode == PlanMode.Days ? Recurrence.CustomDays : Recurrence.None,
            DaysOfWeekMask = plan.Mode == PlanMode.Days ? plan.DaysOfWeekMask : null,
            SeriesId = seriesId,
        }).ToList();

        db.Notifications.AddRange(rows);
        db.Events.Add(new EventLog { Type = "created",
            Message = plan.Mode != PlanMode.Days
                ? $"Запланирована серия «{title}»: {rows.Count} вхождений, первое {rows[0].ScheduledAt:dd.MM.yyyy HH:mm}"
                : $"Запланирована серия «{title}»: дни {string.Join(",", DaysOfWeekMask.ToIsoDays(plan.DaysOfWeekMask!.Value))}, времён {rows.Count}" });
        // One save inserts every occurrence and the log entry together.
        await db.SaveChangesAsync(ct);
        // The returned Id is the row for the first occurrence in the planner's order.
        return new(true, null, rows[0].Id, seriesId, rows.Count);
    }

    /// <summary>
    /// Обновление редактируемого уведомления (не начавшегося). Серии/периодические
    /// записи с созданием новых вхождений не трогаются — только отдельные.
    /// </summary>
    public static async Task<UpdateOutcome> UpdateAsync(
        AppDb db, int id, ApiEndpoints.NotificationRequest req, CancellationToken ct = default)
    {
        var n = await db.Notifications.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (n == null) return new(Found: false, Ok: false, Error: null);
        // Rows that are already sent or cancelled stay read-only.
        if (n.Status != NotificationStatus.Scheduled)
            return new(Found: true, Ok: false, Error: "Можно менять только запланированные уведомления");

        // CustomDays — это серия; её нельзя назначить редактированием одной записи.
        if (req.Recurrence == Recurrence.CustomDays)
            return new(Found: true, Ok: false, Error: "Расписание по дням недели нельзя назначить через редактирование — создайте новое уведомление");

        var title = (req.Title ?? "").Trim();
        if (string.IsNullOrWhiteSpace(title))
            return new(Found: true, Ok: false, Error: "Укажите название");

        n.Title = title;
        n.Body = (req.Body ?? "").Trim();
        // The new time is taken from the request as-is, without going through the planner.
        n.ScheduledAt = req.ScheduledAt;
        n.DisplayMode = req.DisplayMode;
        n.Priority = req.Priority;
        n.TargetType = req.TargetType;
        n.TargetIds = JsonSerializer.Serialize(req.TargetIds ?? new List<int>());

        // Повторение CustomDays не перетираем.
        if (n.Recurrence != Recurrence.CustomDays)
            n.Recurrence = req.Recurrence;

        await db.SaveChangesAsync(ct);
        return new(Found: true, Ok: true, Error: null);
    }

    /// <summary>
    /// Отменяет ещё не начавшиеся вхождения периодической серии (или только одно,
    /// если у него нет SeriesId). Уже отправленные не трогаются.
    /// </summary>
    public static async Task<CancelSeriesOutcome> CancelSeriesAsync(
        AppDb db, int id, CancellationToken ct = default)
    {
        // Read without tracking because only its SeriesId and Title are used; the update below
        // runs as a separate SQL statement.
        var anchor = await db.Notifications.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (anchor == null) return new(Cancelled: 0, CancelledIds: new(), Title: null);

        // Атомарный перевод + захват числа затронутых строк.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // The Scheduled filter also applies to the anchor, so cancelling from an already-sent row
        // still cancels its pending siblings.
        IQueryable<Notification> q = db.Notifications.Where(x => x.Status == NotificationStatus.Scheduled);
        q = anchor.SeriesId != null
            ? q.Where(x => x.SeriesId == anchor.SeriesId)
            : q.Where(x => x.Id == id);

        // Ids are collected before the update; for example, with five rows in a series, two of
        // them sent, this returns three ids.
        var ids = await q.Select(x => x.Id).ToListAsync(ct);
        if (ids.Count == 0)
        {
            // Commit ends the open transaction; the title is still returned so the caller can
            // report it.
            await tx.CommitAsync(ct);
            return new(Cancelled: 0, CancelledIds: ids, Title: anchor.Title);
        }

        // ExecuteUpdateAsync issues one UPDATE in the database and bypasses the change tracker.
        var affected = await q.ExecuteUpdateAsync(s => s.SetProperty(x => x.Status, NotificationStatus.Cancelled), ct);

        db.Events.Add(new EventLog
        {
            Type = "cancelled",
            Message = anchor.SeriesId != null
                ? $"Отменена серия «{anchor.Title}» ({affected} уведомлений)"
                : $"Отменено уведомление «{anchor.Title}»",
        });

        // The log entry is saved inside the same transaction, so it becomes visible together with
        // the status change on commit.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new(Cancelled: affected, CancelledIds: ids, Title: anchor.Title);
    }
}
