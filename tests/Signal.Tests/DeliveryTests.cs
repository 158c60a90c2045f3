/*
 * Drives notification delivery end to end through the admin HTTP API and live SignalR hub
 * connections, and also checks the recurrence calculator directly. Each hub test registers one or
 * more agents with RegisterAsync, which queues every ShowNotification push in the agent's channel.
 * It then creates a due notification with DueNowAsync and follows its status and delivery rows
 * through the API and the fixture's database. Machine names carry a random tag so that tests
 * sharing the server collection don't see each other's computers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;
using Signal.Server.Models;
using Signal.Server.Services;
using static Signal.Tests.Api;

namespace Signal.Tests;

[Collection("server")]
public class DeliveryTests(ServerFixture server)
{
    /// <summary>
    /// Wraps one hub connection. The unbounded channel keeps pushes in arrival order, so a test can
    /// read them after they have come in.
    /// </summary>
    private sealed class Agent(HubConnection hub) : IAsyncDisposable
    {
        public readonly HubConnection Hub = hub;
        public readonly Channel<JsonElement> Shown = Channel.CreateUnbounded<JsonElement>();
        public ValueTask DisposeAsync() => Hub.DisposeAsync();

        /// <summary>
        /// Waits for the next queued push. If none arrives within the timeout, the token cancels
        /// the read and the test fails with a cancellation exception.
        /// </summary>
        public async Task<JsonElement> NextAsync(int seconds = 15)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            return await Shown.Reader.ReadAsync(cts.Token);
        }
    }

    /// <summary>
    /// The handler is attached before StartAsync so that a push sent right after registration is
    /// already caught. The reply to Register is the computer's secret, which is returned for later
    /// reconnects. The key falls back to the fixture's client key.
    /// </summary>
    private async Task<(Agent agent, string secret)> RegisterAsync(string machine, string secret = "", string? key = null)
    {
        var agent = new Agent(server.Hub());
        agent.Hub.On<JsonElement>("ShowNotification", n => agent.Shown.Writer.TryWrite(n));
        await agent.Hub.StartAsync();
        return (agent, await agent.Hub.InvokeAsync<string>("Register", machine, "user", key ?? server.ClientKey, secret));
    }

    /// <summary>
    /// Polls every 250 ms until done holds. It gives up after the read at i == 60, which is 60
    /// waits or about 15 seconds. Either way it returns the last state, so the caller's assertions
    /// show what the notification reached.
    /// </summary>
    private async Task<JsonElement> WaitForAsync(HttpClient admin, int id, Func<JsonElement, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var n = await Read(await admin.GetAsync($"/api/notifications/{id}"));
            if (done(n) || i == 60) return n;
            await Task.Delay(250);
        }
    }

    [Fact]
    public async Task A_due_notification_is_pushed_confirmed_and_acknowledged_through_the_hub()
    {
        var admin = await server.AdminAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        // Branding is set first because every push carries the brand name and accent, and both are
        // checked below. It is reset at the end because the server is shared.
        await Read(await admin.PutAsJsonAsync("/api/branding", new { brandName = "Маяк", accent = "#102030" }));
        var (agent, secret) = await RegisterAsync("A-" + tag);
        await using var _ = agent;
        Assert.NotEmpty(secret);
        var pcId = server.Db(db => db.Computers.Single(c => c.MachineName == "A-" + tag).Id);

        // Targets only this computer. Daily makes the run create a follow-up in the same series.
        var id = await DueNowAsync(admin, "Пожарная тревога " + tag, "Computers", [pcId], "Daily");
        var shown = await agent.NextAsync();
        Assert.Equal(("Пожарная тревога " + tag, "Текст", "Маяк", "#102030", "Modal", "High"),
            (shown.GetProperty("title").GetString(), shown.GetProperty("body").GetString(), shown.GetProperty("brandName").GetString(),
             shown.GetProperty("accent").GetString(), shown.GetProperty("displayMode").GetString(), shown.GetProperty("priority").GetString()));
        Assert.Equal(id, shown.GetProperty("notificationId").GetInt32());
        // Until ConfirmDelivered is called, the notification stays in Sending even though the
        // agent already holds it.
        Assert.Equal("Sending", (await Read(await admin.GetAsync($"/api/notifications/{id}"))).GetProperty("status").GetString());

        var deliveryId = shown.GetProperty("deliveryId").GetInt32();
        await agent.Hub.InvokeAsync("ConfirmDelivered", deliveryId);
        var n = await Read(await admin.GetAsync($"/api/notifications/{id}"));
        // Confirming moves both the delivery row and the notification to Delivered. Acknowledging
        // then completes the notification and writes an acknowledged event that names it.
        Assert.Equal(("Delivered", "Delivered"), (n.GetProperty("status").GetString(), n.GetProperty("deliveries")[0].GetProperty("status").GetString()));
        await agent.Hub.InvokeAsync("Acknowledge", deliveryId);
        Assert.Equal("Completed", (await Read(await admin.GetAsync($"/api/notifications/{id}"))).GetProperty("status").GetString());
        var events = await Read(await admin.GetAsync("/api/events?type=acknowledged"));
        Assert.Contains(events.GetProperty("items").EnumerateArray(), e => e.GetProperty("message").GetString()!.Contains(tag));

        // The daily run left a second notification with the same seriesId. It is still Scheduled
        // and set exactly one day after the first run's time.
        var series = n.GetProperty("seriesId").GetString();
        var next = server.Db(db => db.Notifications.Single(x => x.SeriesId == series && x.Id != id));
        Assert.Equal((NotificationStatus.Scheduled, Recurrence.Daily), (next.Status, next.Recurrence));
        Assert.Equal(n.GetProperty("scheduledAt").GetDateTime().AddDays(1), next.ScheduledAt);
        await Read(await admin.PostAsync("/api/branding/reset", null));
    }

    [Fact]
    public async Task Registration_checks_key_and_secret_and_a_late_agent_gets_its_pending_notice()
    {
        var admin = await server.AdminAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        // отказ обрывает соединение (Context.Abort), вызов не завершается успехом
        await Assert.ThrowsAnyAsync<Exception>(() => RegisterAsync("X-" + tag, key: "00000000000000000000000000000000"));
        // The refused registration must leave no computer row behind.
        Assert.False(server.Db(db => db.Computers.Any(c => c.MachineName == "X-" + tag)));

        // The outsider stays connected only to prove that a group-targeted notice reaches no one
        // outside the group.
        var (outsider, _) = await RegisterAsync("O-" + tag);
        await using var __ = outsider;
        var (late, secret) = await RegisterAsync("L-" + tag);
        await late.DisposeAsync();
        var lateId = server.Db(db => db.Computers.Single(c => c.MachineName == "L-" + tag).Id);
        // Gives the server time to process the disconnect before the online flag is checked.
        await Task.Delay(300);
        Assert.False(server.Db(db => db.Computers.Find(lateId)!.IsOnline));
        // Reconnecting under a registered name with a different secret is refused, and an event
        // naming the machine is recorded.
        await Assert.ThrowsAnyAsync<Exception>(() => RegisterAsync("L-" + tag, "wrong-secret"));
        Assert.True(server.Db(db => db.Events.Any(e => e.Message.Contains("L-" + tag + " с неверным секретом"))));

        var group = (await Read(await admin.PostAsJsonAsync("/api/groups", new { name = "G-" + tag, description = "", computerIds = new[] { lateId } }))).GetProperty("id").GetInt32();
        var id = await DueNowAsync(admin, "Группе " + tag, "Groups", [group]);
        // The late agent is offline, so the test waits only until the scheduler has handled the
        // notice. It then checks that the single delivery went to the group's one member.
        var n = await WaitForAsync(admin, id, x => x.GetProperty("status").GetString() != "Scheduled");
        Assert.Equal(lateId, n.GetProperty("deliveries").EnumerateArray().Single().GetProperty("computer").GetProperty("id").GetInt32());

        // Reconnecting with the saved secret gives back the same secret, and the pending delivery
        // is pushed on registration.
        var (back, again) = await RegisterAsync("L-" + tag, secret);
        await using var ___ = back;
        Assert.Equal(secret, again);
        Assert.Equal(id, (await back.NextAsync()).GetProperty("notificationId").GetInt32());
        Assert.False(outsider.Shown.Reader.TryRead(out _));
    }

    [Fact]
    public void Next_runs_follow_the_recurrence_and_skip_missed_ones()
    {
        // From Friday 18 Dec 2026 09:00, with now one minute later: Daily gives Saturday, Weekdays
        // skips the weekend to Monday the 21st, and Weekly gives the next Friday. Monthly from 31
        // Jan is clamped to 28 Feb. Mask 0b0000001 selects Monday, giving 21 Dec. None has no next
        // run.
        var at = new DateTime(2026, 12, 18, 9, 0, 0); // пятница
        var now = at.AddMinutes(1);
        Assert.Equal(at.AddDays(1), DeliveryScheduler.NextRun(Recurrence.Daily, at, null, now));
        Assert.Equal(at.AddDays(3), DeliveryScheduler.NextRun(Recurrence.Weekdays, at, null, now));
        Assert.Equal(at.AddDays(7), DeliveryScheduler.NextRun(Recurrence.Weekly, at, null, now));
        Assert.Equal(new DateTime(2027, 2, 28, 9, 0, 0), DeliveryScheduler.NextRun(Recurrence.Monthly, new DateTime(2027, 1, 31, 9, 0, 0), null, new DateTime(2027, 2, 1)));
        Assert.Equal(new DateTime(2026, 12, 21, 9, 0, 0), DeliveryScheduler.NextRun(Recurrence.CustomDays, at, 0b0000001, now));
        Assert.Null(DeliveryScheduler.NextRun(Recurrence.None, at, null, now));
        // сервер простоял десять дней: следующий запуск — после «сейчас», пропущенные не копятся
        Assert.Equal(at.AddDays(11), DeliveryScheduler.NextRun(Recurrence.Daily, at, null, at.AddDays(10).AddHours(1)));
        // In the Daily case above, now is 28 Dec 10:00, so the next run is 29 Dec 09:00, which is
        // at plus 11 days. With the Monday mask, 28 Dec's own 09:00 has already passed, so the
        // next run is Monday 4 Jan 2027.
        Assert.Equal(new DateTime(2027, 1, 4, 9, 0, 0), DeliveryScheduler.NextRun(Recurrence.CustomDays, at, 0b0000001, new DateTime(2026, 12, 28, 10, 0, 0)));
    }
}
