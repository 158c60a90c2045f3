using System.Diagnostics;
using System.Threading.Channels;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Signal.Client;
using Signal.Client.Services;
using static Signal.Tests.Api;

[assembly: AvaloniaTestApplication(typeof(Signal.Tests.HeadlessApp))]

namespace Signal.Tests;

public class HeadlessApp
{
    public static Avalonia.AppBuilder BuildAvaloniaApp() =>
        Avalonia.AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class NotificationWindowTests
{
    private static NotificationDto Dto(string mode, string priority) => new()
    {
        DeliveryId = 7, NotificationId = 3, Title = "Тревога", Body = "Покиньте здание", DisplayMode = mode, Priority = priority,
        ScheduledAt = new DateTime(2026, 12, 18, 9, 30, 0, DateTimeKind.Local), OrgName = "", Accent = "#102030", Accent2 = "bad",
    };

    private static Color HeaderStart(Window w) => ((LinearGradientBrush)w.FindControl<Border>("Header")!.Background!).GradientStops[0].Color;

    [AvaloniaFact]
    public void Window_shows_the_notice_with_priority_and_brand_colours_as_card_or_full_screen()
    {
        var card = new NotificationWindow(Dto("Modal", "Critical"), _ => Task.FromResult(true));
        Assert.Equal("Тревога", card.FindControl<TextBlock>("TitleText")!.Text);
        Assert.Equal("Покиньте здание", card.FindControl<TextBlock>("BodyText")!.Text);
        Assert.Equal("Система уведомлений Signal", card.FindControl<TextBlock>("OrgLabel")!.Text);
        Assert.Equal("18.12.2026 09:30", card.FindControl<TextBlock>("TimeText")!.Text);
        Assert.Equal(SizeToContent.WidthAndHeight, card.SizeToContent);
        Assert.Equal(Color.FromRgb(239, 68, 68), HeaderStart(card));

        var full = new NotificationWindow(Dto("Fullscreen", "Normal"), _ => Task.FromResult(true));
        Assert.Equal(WindowState.FullScreen, full.WindowState);
        Assert.Equal(Color.Parse("#102030"), HeaderStart(full));
        var button = ((LinearGradientBrush)full.FindControl<Button>("AckBtn")!.Background!).GradientStops;
        Assert.Equal(Color.FromRgb(79, 70, 229), button[1].Color); // негодный второй цвет — значение по умолчанию
    }

    [AvaloniaFact]
    public async Task Window_stays_until_the_server_accepts_the_acknowledgement()
    {
        var answers = new Queue<bool>([false, true]);
        var sent = new List<int>();
        var w = new NotificationWindow(Dto("Modal", "High"), id => { sent.Add(id); return Task.FromResult(answers.Dequeue()); });
        w.Show();
        w.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        w.Close();
        Assert.True(w.IsVisible);

        var ack = w.FindControl<Button>("AckBtn")!;
        ack.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Task.Yield();
        Assert.Equal("Повторить подтверждение", w.FindControl<TextBlock>("AckLabel")!.Text);
        Assert.True(ack.IsEnabled && w.IsVisible);

        ack.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Task.Yield();
        Assert.False(w.IsVisible);
        Assert.Equal([7, 7], sent);
    }
}

[Collection("server")]
public class AgentConnectionTests(ServerFixture server)
{
    [AvaloniaFact]
    public async Task Agent_finds_the_server_registers_and_shows_acknowledges_and_drops_notices()
    {
        Environment.SetEnvironmentVariable("SIGNAL_DISCOVERY_ADDRESS", "127.0.0.1");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var url = await ServerDiscovery.ResolveAsync("", timeout.Token);
        Assert.Equal(server.Url, url);

        var received = Channel.CreateUnbounded<NotificationDto>();
        var cancelled = Channel.CreateUnbounded<int>();
        var online = new List<bool>();
        var agent = new ConnectionService(url, server.ClientKey, "");
        agent.NotificationReceived += n => received.Writer.TryWrite(n);
        agent.NotificationCancelled += id => cancelled.Writer.TryWrite(id);
        agent.ConnectionStateChanged += online.Add;
        await agent.StartAsync();
        Assert.Equal([true], online);
        var pc = server.Db(db => db.Computers.Single(c => c.MachineName == Environment.MachineName));
        Assert.True(pc.IsOnline);

        var admin = await server.AdminAsync();
        var png = new ByteArrayContent(File.ReadAllBytes(Path.Combine(ServerFixture.Root, "003_SignalClient", "Assets", "logo-dark-64.png")));
        var logo = (await Read(await admin.PostAsync("/api/branding/logo", new MultipartFormDataContent { { png, "file", "logo.png" } }))).GetProperty("url").GetString();
        var id = await DueNowAsync(admin, "Агенту", "Computers", [pc.Id]);
        var dto = await received.Reader.ReadAsync(timeout.Token);
        await Read(await admin.PostAsync("/api/branding/reset", null));
        Assert.Equal((id, "Агенту", "Modal", logo), (dto.NotificationId, dto.Title, dto.DisplayMode, dto.LogoUrl));
        dto.LogoUrl = server.Url + dto.LogoUrl;
        var image = new NotificationWindow(dto, agent.AcknowledgeAsync).FindControl<Image>("LogoImage")!;
        var bundled = image.Source;
        for (var i = 0; i < 50 && image.Source == bundled; i++) await Task.Delay(100);
        Assert.NotSame(bundled, image.Source); // загруженный логотип пришёл по HTTPS с самоподписанным сертификатом
        await agent.ConfirmDeliveredAsync(dto.DeliveryId);
        Assert.False(await agent.AcknowledgeAsync(dto.DeliveryId + 100_000));
        Assert.True(await agent.AcknowledgeAsync(dto.DeliveryId));
        Assert.Equal("Completed", (await Read(await admin.GetAsync($"/api/notifications/{id}"))).GetProperty("status").GetString());

        var second = await DueNowAsync(admin, "Отменят", "Computers", [pc.Id]);
        await received.Reader.ReadAsync(timeout.Token);
        await Read(await admin.PostAsync($"/api/notifications/{second}/cancel", null));
        Assert.Equal(second, await cancelled.Reader.ReadAsync(timeout.Token));
    }

    [Fact]
    public async Task Agent_started_with_the_key_in_its_file_name_finds_the_server_and_connects()
    {
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
        var build = Path.Combine(ServerFixture.Root, "003_SignalClient", "bin", configuration!, "net10.0");
        var dir = Directory.CreateTempSubdirectory("signal-agent").FullName;
        foreach (var f in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(dir, Path.GetRelativePath(build, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        File.Delete(Path.Combine(dir, "config.json"));
        var exe = Path.Combine(dir, $"SignalAgent-{server.ClientKey}");
        File.Move(Path.Combine(dir, "SignalClient"), exe);
        var psi = new ProcessStartInfo(exe) { WorkingDirectory = dir };
        psi.Environment["SIGNAL_DISCOVERY_ADDRESS"] = "127.0.0.1";
        using var agent = Process.Start(psi)!;
        try
        {
            var connected = $"INFO Подключено к {server.Url}";
            string Tail() => File.Exists(AgentLog.FilePath)
                ? string.Join("\n", File.ReadLines(AgentLog.FilePath).SkipWhile(l => !l.Contains($"PID {agent.Id},"))) : "";
            for (var i = 0; i < 120 && !Tail().Contains(connected); i++) await Task.Delay(250);
            var log = Tail();
            Assert.Contains("ключ установки задан", log);
            Assert.Contains($"Сервер найден в сети: {server.Url}", log);
            Assert.Contains(connected, log);
        }
        finally { agent.Kill(); }
    }
}
