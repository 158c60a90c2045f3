/*
 * Exercises the notification, computer, group, template and dashboard endpoints over HTTP, and the
 * scheduling planner directly. The API tests tag their data with a random suffix and search by it,
 * so rows from other tests on the shared server don't count. Each item is then moved through
 * editing, cancelling and deleting, while the list, history and event endpoints are checked. The
 * planner test calls NotificationPlanner.Plan with a fixed now and checks both its error messages
 * and the runs it plans.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Signal.Server.Models;
using Signal.Server.Services;
using static Signal.Tests.Api;

namespace Signal.Tests;

[Collection("server")]
public class NotificationApiTests(ServerFixture server)
{
    [Fact]
    public async Task Notifications_are_created_found_edited_cancelled_and_deleted()
    {
        var admin = await server.AdminAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // A title made only of spaces is rejected like an empty one.
        Assert.Equal("Укажите название", await Error(await admin.PostAsJsonAsync("/api/notifications", Note("  "))));

        var single = await Read(await admin.PostAsJsonAsync("/api/notifications", Note("Разовое " + tag)));
        var id = single.GetProperty("id").GetInt32();
        var day = DateTime.Today.AddDays(3).ToString("yyyy-MM-dd");
        // Two dates times two times give four notifications in one series.
        var series = await Read(await admin.PostAsJsonAsync("/api/notifications", Note("Серия " + tag,
            extra: new { scheduledDates = new[] { day, DateTime.Today.AddDays(4).ToString("yyyy-MM-dd") }, scheduledTimes = new[] { "09:00", "15:30" } })));
        Assert.Equal(4, series.GetProperty("count").GetInt32());
        // Days of the week given with times but no dates are stored as a CustomDays recurrence
        // that keeps the chosen day numbers.
        var weekly = await Read(await admin.PostAsJsonAsync("/api/notifications", Note("Дни " + tag,
            extra: new { daysOfWeek = new[] { 1, 5 }, scheduledTimes = new[] { "08:00" } })));
        var weeklyDetail = await Read(await admin.GetAsync($"/api/notifications/{weekly.GetProperty("id").GetInt32()}"));
        Assert.Equal("CustomDays", weeklyDetail.GetProperty("recurrence").GetString());
        Assert.Equal("[1,5]", weeklyDetail.GetProperty("daysOfWeek").GetRawText());

        // The tag matches one single note, four series runs and one weekday note, six in all. With
        // two per page, page 2 holds items 3 and 4.
        var page = await Read(await admin.GetAsync($"/api/notifications?search={tag}&pageSize=2&page=2"));
        Assert.Equal(6, page.GetProperty("totalCount").GetInt32());
        Assert.Equal(2, page.GetProperty("items").GetArrayLength());

        // The new scheduledAt is read back exactly as it was sent, with no offset added.
        await Read(await admin.PutAsJsonAsync($"/api/notifications/{id}", Note("Изменено " + tag, $"{day}T12:00:00")));
        var detail = await Read(await admin.GetAsync($"/api/notifications/{id}"));
        Assert.Equal("Изменено " + tag, detail.GetProperty("title").GetString());
        Assert.Equal($"{day}T12:00:00", detail.GetProperty("scheduledAt").GetString());

        await Read(await admin.PostAsync($"/api/notifications/{id}/cancel", null));
        var cancelled = await Read(await admin.GetAsync($"/api/notifications?search={tag}&status=cancelled"));
        Assert.Equal(id, cancelled.GetProperty("items")[0].GetProperty("id").GetInt32());
        // Once cancelled, a notification can no longer be edited; the error says only scheduled
        // ones can be changed.
        Assert.Contains("только запланированные", await Error(await admin.PutAsJsonAsync($"/api/notifications/{id}", Note("x"))));

        // Cancelling by the series' first id cancels all four of its runs.
        var cs = await Read(await admin.PostAsync($"/api/notifications/{series.GetProperty("id").GetInt32()}/cancel-series", null));
        Assert.Equal(4, cs.GetProperty("cancelled").GetInt32());
        var history = await Read(await admin.GetAsync("/api/history?pageSize=200"));
        // History holds five tagged items: the edited single note and the four series runs, all
        // cancelled. The weekday note is still scheduled and is not among them.
        Assert.Equal(5, history.GetProperty("items").EnumerateArray().Count(n => n.GetProperty("title").GetString()!.EndsWith(tag)));

        await Read(await admin.DeleteAsync($"/api/notifications/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/notifications/{id}")).StatusCode);
        // Cancelling the series wrote a cancelled event that names its title.
        var events = await Read(await admin.GetAsync("/api/events?type=cancelled"));
        Assert.Contains(events.GetProperty("items").EnumerateArray(), e => e.GetProperty("message").GetString()!.Contains("Серия " + tag));
    }

    [Fact]
    public async Task Computers_groups_templates_and_dashboard_answer_from_the_data()
    {
        var admin = await server.AdminAsync();
        var name = "PC-" + Guid.NewGuid().ToString("N")[..6];
        // The computer is written straight into the database as online with a secret, so no agent
        // connection is needed.
        var pcId = server.Db(db =>
        {
            var pc = new Computer { MachineName = name, ClientSecret = "s", IsOnline = true };
            db.Computers.Add(pc);
            db.SaveChanges();
            return pc.Id;
        });
        // The group name is sent padded with spaces and read back trimmed.
        var group = await Read(await admin.PostAsJsonAsync("/api/groups", new { name = " Бухгалтерия ", description = "", computerIds = new[] { pcId } }));
        var groups = await Read(await admin.GetAsync("/api/groups"));
        var g = groups.EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == group.GetProperty("id").GetInt32());
        Assert.Equal(("Бухгалтерия", 1), (g.GetProperty("name").GetString(), g.GetProperty("count").GetInt32()));
        var pc = (await Read(await admin.GetAsync("/api/computers"))).EnumerateArray().Single(c => c.GetProperty("machineName").GetString() == name);
        Assert.Equal("Бухгалтерия", pc.GetProperty("groups")[0].GetProperty("name").GetString());

        // An empty groupIds list takes the computer out of every group, so this group's count
        // drops to 0.
        await Read(await admin.PutAsJsonAsync($"/api/computers/{pcId}", new { groupIds = Array.Empty<int>() }));
        Assert.Equal(0, (await Read(await admin.GetAsync("/api/groups"))).EnumerateArray()
            .Single(x => x.GetProperty("id").GetInt32() == group.GetProperty("id").GetInt32()).GetProperty("count").GetInt32());
        var status = await Read(await admin.GetAsync("/api/status"));
        // Other tests may also have online computers, so only a lower bound is checked.
        Assert.True(status.GetProperty("online").GetInt32() >= 1);
        // Reset clears the computer's stored secret.
        await Read(await admin.PostAsync($"/api/computers/{pcId}/reset", null));
        Assert.Equal("", server.Db(db => db.Computers.Find(pcId)!.ClientSecret));
        await Read(await admin.DeleteAsync($"/api/computers/{pcId}"));
        // A second delete of the same computer answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/computers/{pcId}")).StatusCode);

        var t = await Read(await admin.PostAsJsonAsync("/api/templates", new { name = "Учения", title = "Т", body = "Б", displayMode = "Fullscreen", priority = "Critical" }));
        var tid = t.GetProperty("id").GetInt32();
        // The update replaces the name, display mode and priority.
        await Read(await admin.PutAsJsonAsync($"/api/templates/{tid}", new { name = "Учения 2", title = "Т", body = "Б", displayMode = "Modal", priority = "Low" }));
        var tpl = (await Read(await admin.GetAsync("/api/templates"))).EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == tid);
        Assert.Equal(("Учения 2", "Low"), (tpl.GetProperty("name").GetString(), tpl.GetProperty("priority").GetString()));
        await Read(await admin.DeleteAsync($"/api/templates/{tid}"));

        var dash = await Read(await admin.GetAsync("/api/dashboard"));
        // The dashboard total must match every notification row in the database, not only those
        // from this test.
        Assert.Equal(server.Db(db => db.Notifications.Count()), dash.GetProperty("total").GetInt32());
        Assert.True(dash.GetProperty("events").GetArrayLength() > 0);
    }

    [Fact]
    public void Planner_refuses_bad_input_and_schedules_days_of_week_after_now()
    {
        var now = new DateTime(2026, 12, 16, 10, 0, 0); // среда
        // A local helper that returns only the planner's error for the given times, dates and
        // weekday numbers.
        string? Err(List<string>? t, List<string>? d, List<int>? w, Recurrence r = Recurrence.None) =>
            NotificationPlanner.Plan(t, d, w, r, now).Error;
        // The rejected cases are an impossible time, a date whose times have already passed today,
        // a date not in yyyy-MM-dd form, dates without any time, a repeated or out-of-range
        // weekday, CustomDays without days, and dates mixed with weekdays.
        Assert.Contains("25:00", Err(["25:00"], ["2026-12-20"], null));
        Assert.Contains("уже прошли", Err(["09:00"], ["2026-12-16"], null));
        Assert.Contains("2026/12/20", Err(["09:00"], ["2026/12/20"], null));
        Assert.Contains("хотя бы одно время", Err(null, ["2026-12-20"], null));
        Assert.Contains("без повторов", Err(["09:00"], null, [1, 1]));
        Assert.Contains("без повторов", Err(["09:00"], null, [8]));
        Assert.Contains("выберите дни", Err(null, null, null, Recurrence.CustomDays));
        Assert.Contains("либо даты", Err(["09:00"], ["2026-12-20"], [1]));

        // With no times, dates or days, the planner accepts the request in Legacy mode.
        var legacy = NotificationPlanner.Plan(null, null, null, Recurrence.Daily, now);
        Assert.Equal((true, PlanMode.Legacy), (legacy.Ok, legacy.Mode));
        // Weekday 3 is Wednesday, giving mask 1 << 2 = 4. Each time gets its first run after now.
        // 11:00 is still ahead today, Wednesday 16 Dec, while 09:00 has passed and moves to
        // Wednesday 23 Dec.
        var days = NotificationPlanner.Plan(["09:00", "11:00"], null, [3], Recurrence.None, now);
        Assert.Equal((PlanMode.Days, 4), (days.Mode, days.DaysOfWeekMask));
        Assert.Equal([new DateTime(2026, 12, 16, 11, 0, 0), new DateTime(2026, 12, 23, 9, 0, 0)], days.Occurrences);
    }
}
