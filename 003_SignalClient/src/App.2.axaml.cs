/*
 * Starts the tray client: the tray icon appears first, then a background task finds the server,
 * creates the connection, subscribes to its events and starts it. Every connection event is posted
 * to the UI thread, because windows and tray items are only touched there. Shown alerts are
 * tracked in a dictionary keyed by notification id. An entry is removed when its delivery is
 * acknowledged, when its window closes, or when the server withdraws the alert.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Signal.Client.Services;

namespace Signal.Client;

public partial class App : Application
{
    /// <summary>
    /// Assigned inside the background task before any event handler is attached, so the handlers
    /// can rely on it with the null-forgiving operator.
    /// </summary>
    private ConnectionService? _connection;
    private TrayIcon? _tray;
    private NativeMenuItem? _serverItem;
    private string _serverUrl = "";
    /// <summary>
    /// An entry exists only while its window is on screen, which is what lets a repeated
    /// notification id be ignored.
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
            // Окон уведомлений много (по одному на уведомление): закрытие последнего
            // при срабатывании режима OnLastWindowClose обрывало бы остальные.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Трей есть с самого старта: пока читается конфиг или IP сервера ищется
            // в сети, пользователь видит, что это за программа.
            var cfg = LoadConfig();
            // With no URL in the config, the tray shows a searching placeholder until
            // SetTrayServer replaces it with the discovered address.
            SetupTray(string.IsNullOrEmpty(cfg.Url) ? "поиск в сети…" : cfg.Url);

            // Discovery and connecting run off the UI thread, so the tray stays responsive while
            // the network is searched.
            _ = Task.Run(async () =>
            {
                // Сервер ищется ДО первой попытки подключения.
                var serverUrl = await ServerDiscovery.ResolveAsync(cfg.Url, _cts.Token);
                // Stored for ShowNotification, which uses it to expand relative logo paths.
                _serverUrl = serverUrl;
                Dispatcher.UIThread.Post(() => SetTrayServer(serverUrl));

                // All three handlers are attached before StartAsync, so no event raised during
                // startup is lost.
                _connection = new ConnectionService(serverUrl, cfg.Key);
                _connection.NotificationReceived += dto =>
                    Dispatcher.UIThread.Post(() => ShowNotification(dto));
                _connection.NotificationCancelled += id =>
                    Dispatcher.UIThread.Post(() => CancelNotification(id));
                _connection.ConnectionStateChanged += online =>
                    Dispatcher.UIThread.Post(() => SetTrayOnline(online));

                await _connection.StartAsync();
            });
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void SetupTray(string serverUrl)
    {
        var menu = new NativeMenu();
        menu.Items.Add(new NativeMenuItem("Signal — клиент уведомлений") { IsEnabled = false });
        // Kept in a field so that its header can be rewritten once the server address is known.
        _serverItem = new NativeMenuItem("Сервер: " + serverUrl) { IsEnabled = false };
        menu.Items.Add(_serverItem);
        _tray = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(
                new Uri("avares://Signal.Client/Assets/logo-dark-64.png"))),
            ToolTipText = "Signal — ожидание подключения",
            Menu = menu,
            IsVisible = true
        };
    }

    private void SetTrayOnline(bool online)
    {
        if (_tray is not null)
            _tray.ToolTipText = online
                ? "Signal — подключено к серверу"
                : "Signal — переподключение…";
    }

    private void SetTrayServer(string serverUrl)
    {
        if (_serverItem is not null)
            _serverItem.Header = "Сервер: " + serverUrl;
    }

    private void ShowNotification(NotificationDto dto)
    {
        // Повтор от сервера: окно уведомления показываем один раз.
        if (_windows.ContainsKey(dto.NotificationId)) return;

        // Логотип может прийти относительным путём: раскрываем относительно адреса сервера.
        if (!string.IsNullOrWhiteSpace(dto.LogoUrl)
            && dto.LogoUrl.StartsWith("/")
            && !string.IsNullOrEmpty(_serverUrl))
            dto.LogoUrl = _serverUrl.TrimEnd('/') + dto.LogoUrl;
        // The window gets this callback and learns from its result whether the server accepted the
        // acknowledgement.
        var win = new NotificationWindow(dto, async deliveryId =>
        {
            // Окно убирается из списка только по успешному ack.
            var acked = await _connection!.AcknowledgeAsync(deliveryId);
            if (acked)
                _windows.TryRemove(dto.NotificationId, out _);
            return acked;
        });
        // Any close, including a failed ack followed by the user closing the window, frees the id,
        // so a later resend of the same notification is shown again.
        win.Closed += (_, _) => _windows.TryRemove(dto.NotificationId, out _);
        _windows[dto.NotificationId] = win;
        win.Show();
        win.Activate();
        // Delivery is reported only after the window is visible, and the returned task is not
        // awaited.
        _connection!.ConfirmDeliveredAsync(dto.DeliveryId);
    }

    private void CancelNotification(int notificationId)
    {
        // The entry is removed before ForceClose, so the Closed handler that runs next finds
        // nothing left to remove.
        if (_windows.TryRemove(notificationId, out var win))
            win.ForceClose();
    }

    // (адрес сервера, ключ авторизации агента)
    // Порядок поиска ключа: 1) имя exe, 2) поле clientKey в config.json.
    private static (string Url, string Key) LoadConfig()
    {
        string url = "";
        // A key taken from the exe name takes priority, and config.json only fills in what is
        // still empty. A missing file or invalid JSON is swallowed and leaves empty strings.
        string key = KeyFromFileName();
        var path = Path.Combine(AppContext.BaseDirectory, "config.json");
        try
        {
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("serverUrl", out var u))
                    url = u.GetString() ?? "";
                if (string.IsNullOrEmpty(key) && doc.RootElement.TryGetProperty("clientKey", out var k))
                    key = k.GetString() ?? "";
            }
        }
        catch { }
        return (url, key);
    }

    // Ключ авторизации из имени файла exe: ...<ключ не короче 16 hex-символов>.exe
    private static string KeyFromFileName()
    {
        try
        {
            // Ключ берётся из ProcessPath (полный путь текущего EXE), а не из BaseDirectory.
            var m = Regex.Match(
                Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? ""),
                @"(?:agent|client|signal)[-_]([0-9A-Fa-f]{16,})$", RegexOptions.IgnoreCase);
            // For example, "signal_0123456789ABCDEF" matches and yields "0123456789ABCDEF". A name
            // with fewer than 16 hex digits, or with any other prefix, returns an empty string.
            return m.Success ? m.Groups[1].Value : "";
        }
        catch { return ""; }
    }
}
