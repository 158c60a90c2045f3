/*
 * Runs a tray-only desktop agent. On startup it reads the server address and install key, shows a
 * tray icon, then on a background task resolves the server and starts a connection whose events
 * are posted to the UI thread. Incoming notices become popup windows tracked by notification id,
 * which blocks duplicates and lets cancellations close the right window. A popup leaves the
 * dictionary when it closes, when its acknowledgement succeeds, or when the server cancels it. The
 * tray tooltip and server line follow the connection's online and server-change events.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Signal.Client.Services;
using Avalonia.Threading;
using System.Threading.Tasks;

namespace Signal.Client;

public partial class App : Avalonia.Application
{
    /// <summary>
    /// Assigned once on the background startup task; popups are only created from its
    /// NotificationReceived event, so they always see it set.
    /// </summary>
    private ConnectionService _connection = null!;
    /// <summary>
    /// Written from the background task and the ServerChanged handler, and read on the UI thread to
    /// turn relative logo paths into absolute ones.
    /// </summary>
    private string _serverUrl = "";
    private TrayIcon? _tray;
    private NativeMenuItem? _serverItem; // строка «Сервер: …» в меню — обновляется при обнаружении
    /// <summary>
    /// Keyed by NotificationId and written from the close, acknowledge and cancel paths.
    /// </summary>
    private readonly ConcurrentDictionary<int, NotificationWindow> _windows = new();
    private readonly CancellationTokenSource _cts = new();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // агент живёт в трее и не завершается при закрытии окон уведомлений
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The log handlers are attached before config loading and discovery, so failures in
            // those steps are recorded.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                AgentLog.Error("Необработанное исключение, агент завершается", args.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, args) =>
                AgentLog.Warn("Ошибка в фоновой задаче", args.Exception);

            var (configuredUrl, clientKey) = LoadConfig();
            AgentLog.Info($"Агент запущен: версия {AppVersion.Current}, ПК {Environment.MachineName}, " +
                          $"пользователь {Environment.UserName}, PID {Environment.ProcessId}, " +
                          $"заданный адрес «{configuredUrl}», ключ установки {(string.IsNullOrEmpty(clientKey) ? "НЕ ЗАДАН — сервер отклонит подключение" : "задан")}");

            // The tray is created before discovery, so the agent is visible at once; with no
            // configured address the server line reads as a network search until SetTrayServer
            // replaces it.
            SetupTray(string.IsNullOrEmpty(configuredUrl) ? "поиск в сети…" : configuredUrl);

            // фоновый подбор адреса сервера и подключение
            _ = Task.Run(async () =>
            {
                // The resolved address is kept separately from the configured one; both are handed
                // to ConnectionService below.
                var serverUrl = await ServerDiscovery.ResolveAsync(configuredUrl, _cts.Token);
                _serverUrl = serverUrl;
                Dispatcher.UIThread.Post(() => SetTrayServer(serverUrl));

                // Handlers are attached before StartAsync so that events raised while it connects
                // are not lost.
                _connection = new ConnectionService(serverUrl, clientKey, configuredUrl);
                _connection.NotificationReceived += dto => Dispatcher.UIThread.Post(() => ShowNotification(dto));
                _connection.NotificationCancelled += id => Dispatcher.UIThread.Post(() => CancelNotification(id));
                _connection.ConnectionStateChanged += online => Dispatcher.UIThread.Post(() => SetTrayOnline(online));
                // _serverUrl is updated on the raising thread, so logos of later notices use the
                // new address; only the menu label change is posted to the UI thread.
                _connection.ServerChanged += url =>
                {
                    _serverUrl = url;
                    Dispatcher.UIThread.Post(() => SetTrayServer(url));
                };

                await _connection.StartAsync();
            });
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void SetupTray(string serverUrl)
    {
        var menu = new NativeMenu();
        menu.Items.Add(new NativeMenuItem("Signal — клиент уведомлений, версия " + AppVersion.Current)
        {
            IsEnabled = false,
        });
        _serverItem = new NativeMenuItem("Сервер: " + serverUrl) { IsEnabled = false };
        menu.Items.Add(_serverItem);

        var icon = new WindowIcon(AssetLoader.Open(new Uri("avares://SignalClient/Assets/logo-dark-64.png")));
        _tray = new TrayIcon
        {
            Icon = icon,
            ToolTipText = "Signal — ожидание подключения",
            Menu = menu,
            IsVisible = true,
        };
    }

    private void SetTrayOnline(bool online)
    {
        if (_tray is null) return;
        _tray.ToolTipText = online
            ? "Signal — подключено к серверу"
            : "Signal — переподключение…";
    }

    private void SetTrayServer(string serverUrl)
    {
        if (_serverItem is not null) _serverItem.Header = "Сервер: " + serverUrl;
    }

    private void ShowNotification(NotificationDto dto)
    {
        // A repeat of a notice whose popup is still tracked is ignored. For a relative logo path,
        // a trailing slash on the server address is trimmed first, so the joined URL has one
        // slash.
        if (_windows.ContainsKey(dto.NotificationId)) return;

        // относительный путь логотипа дополняется адресом сервера
        if (!string.IsNullOrWhiteSpace(dto.LogoUrl) && dto.LogoUrl.StartsWith("/") && !string.IsNullOrEmpty(_serverUrl))
            dto.LogoUrl = _serverUrl.TrimEnd('/') + dto.LogoUrl;

        // The callback returns the server's acknowledge result to the window. On failure the entry
        // stays, so the notice remains tracked and still blocks duplicates.
        var window = new NotificationWindow(
            dto,
            async deliveryId =>
            {
                var ok = await _connection.AcknowledgeAsync(deliveryId);
                if (ok)
                {
                    _windows.TryRemove(dto.NotificationId, out _);
                }
                return ok;
            });

        // However the window closes, the entry is dropped, so the same id can be shown again
        // later.
        window.Closed += (_, _) => _windows.TryRemove(dto.NotificationId, out _);
        _windows[dto.NotificationId] = window;

        window.Show();
        window.Activate();

        // доставка: сообщить серверу, что уведомление уже на экране
        _ = _connection.ConfirmDeliveredAsync(dto.DeliveryId);
    }

    private void CancelNotification(int notificationId)
    {
        // The entry is removed before closing, so the Closed handler finds nothing left; unknown
        // ids are ignored.
        if (_windows.TryRemove(notificationId, out var window))
        {
            window.ForceClose();
        }
    }

    // адрес читается из config.json рядом с exe, ключ — из имени файла агента,
    // а если там его нет — из того же config.json
    private static (string Url, string ClientKey) LoadConfig()
    {
        // The URL stays empty when config.json is missing, lacks serverUrl or fails to parse. A
        // key taken from the file name takes priority over the config's clientKey.
        var url = "";
        var clientKey = KeyFromFileName();
        var configPath = System.IO.Path.Combine(AppContext.BaseDirectory, "config.json");
        try
        {
            if (System.IO.File.Exists(configPath))
            {
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(configPath));

                if (doc.RootElement.TryGetProperty("serverUrl", out var s))
                    url = s.GetString() ?? "";

                if (string.IsNullOrEmpty(clientKey) && doc.RootElement.TryGetProperty("clientKey", out var k))
                    clientKey = k.GetString() ?? "";
            }
        }
        catch (Exception ex)
        {
            // Errors are logged, and the values read so far are returned, so startup continues.
            AgentLog.Error($"Не удалось прочитать {configPath}", ex);
        }
        return (url, clientKey);
    }

    // имя файла агента оканчивается на agent-, client- или signal-<ключ>
    private static string KeyFromFileName()
    {
        try
        {
            // For example, a file named signal-0123456789abcdef.exe yields 0123456789abcdef. An
            // underscore also works and case is ignored; fewer than 16 hex digits, or anything
            // after them, gives an empty key.
            var name = System.IO.Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
            var m = Regex.Match(
                name, @"(?:agent|client|signal)[-_]([0-9A-Fa-f]{16,})$",
                RegexOptions.IgnoreCase);
            // Any failure returns an empty key, so the config's clientKey is used instead.
            return m.Success ? m.Groups[1].Value : "";
        }
        catch { return ""; }
    }
}
