/*
 * Shows one notification as a card that cannot be dismissed until the user confirms it. The
 * constructor fills the text fields from the dto, colours the header and button, chooses full
 * screen or a card sized to its content, and starts loading the logo. The flag _acknowledged is
 * the single gate. OnClosing, OnKeyDown and OnDeactivated refuse to let the window go while it is
 * false. Only ForceClose or a successful acknowledge callback sets the flag, and each sets it
 * before calling Close.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Signal.Client.Services;

namespace Signal.Client;

public partial class NotificationWindow : Window
{
    /// <summary>
    /// One client is shared by every window for logo downloads. With the 5-second timeout, a slow
    /// host ends in the catch and the bundled logo stays.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new(new System.Net.Http.HttpClientHandler())
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    private readonly NotificationDto _dto;
    /// <summary>
    /// Receives DeliveryId, not NotificationId. True closes the window; false keeps it open and
    /// offers a retry.
    /// </summary>
    private readonly Func<int, Task<bool>> _acknowledgeAsync;
    private bool _acknowledged;

    public int NotificationId => _dto.NotificationId;

    /// <summary>
    /// The stub callback always returns true, so pressing the button closes the window at once.
    /// </summary>
    public NotificationWindow()
        : this(new NotificationDto { Title = "Уведомление", Body = "…" }, _ => Task.FromResult(true))
    {
    }

    public NotificationWindow(NotificationDto dto, Func<int, Task<bool>> acknowledgeAsync)
    {
        _dto = dto;
        _acknowledgeAsync = acknowledgeAsync;
        // Must run before the lines below, because it creates the named controls they use.
        InitializeComponent();

        TitleText.Text = dto.Title;
        BodyText.Text = dto.Body;
        OrgLabel.Text = string.IsNullOrWhiteSpace(dto.OrgName) ? "Система уведомлений Signal" : dto.OrgName;
        // Converts ScheduledAt to local time and shows it as day.month.year followed by 24-hour
        // hours:minutes.
        TimeText.Text = dto.ScheduledAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

        if (!string.IsNullOrWhiteSpace(dto.BrandName))
        {
            BrandFooter.Text = dto.BrandName;
        }

        LoadLogo(dto.LogoUrl);

        ApplyBrandingAndPriority(dto);

        // Only the exact string "Modal" gives a content-sized card over a transparent background.
        // Any other value, including null, goes full screen behind the dark Root overlay.
        if (dto.DisplayMode == "Modal")
        {
            Root.Background = Brushes.Transparent;
            SizeToContent = SizeToContent.WidthAndHeight;
        }
        else
        {
            WindowState = WindowState.FullScreen;
        }

        Closing += OnClosing;
        Deactivated += OnDeactivated;
    }

    private void ApplyBrandingAndPriority(NotificationDto dto)
    {
        var accent = ParseColor(dto.Accent, Color.FromRgb(99, 102, 241));
        var accent2 = ParseColor(dto.Accent2, Color.FromRgb(79, 70, 229));

        // Critical, High and Low get fixed header colours. Any other priority reuses the accent
        // pair, so the header matches the button.
        var (h1, h2) = dto.Priority switch
        {
            "Critical" => (Color.FromRgb(239, 68, 68), Color.FromRgb(185, 28, 28)),
            "High" => (Color.FromRgb(245, 158, 11), Color.FromRgb(217, 119, 6)),
            "Low" => (Color.FromRgb(100, 116, 139), Color.FromRgb(71, 85, 105)),
            _ => (accent, accent2),
        };

        Header.Background = Gradient(h1, h2);
        AckBtn.Background = Gradient(accent, accent2);
    }

    private static LinearGradientBrush Gradient(Color from, Color to) => new()
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(from, 0), new GradientStop(to, 1) },
    };

    private static Color ParseColor(string? hex, Color fallback)
    {
        try
        {
            // Only strings starting with "#" reach Color.Parse. A malformed value such as "#zz"
            // throws and is caught below, returning the fallback.
            return string.IsNullOrWhiteSpace(hex) || !hex.StartsWith("#")
                ? fallback
                : Color.Parse(hex);
        }
        catch
        {
            return fallback;
        }
    }

    private void LoadLogo(string? logoUrl)
    {
        // Локальный logo-dark — без мерцания и без сети; подмена с сервера в фоне
        var bundled = new Bitmap(AssetLoader.Open(new Uri("avares://Signal.Client/Assets/logo-dark-256.png")));
        // Set synchronously so the logo is never blank while a download runs.
        LogoImage.Source = bundled;

        if (string.IsNullOrWhiteSpace(logoUrl) || !Uri.TryCreate(logoUrl, UriKind.Absolute, out var uri))
            return;

        // A URL naming the dark logo is skipped, because the bundled copy is already shown.
        if (logoUrl.Contains("/assets/logo-dark", StringComparison.OrdinalIgnoreCase))
            return;

        // Download and decode run off the UI thread; only the Source assignment is posted back to
        // it.
        _ = Task.Run(async () =>
        {
            try
            {
                var bytes = await Http.GetByteArrayAsync(uri);
                using var ms = new System.IO.MemoryStream(bytes);
                var img = new Bitmap(ms);
                Dispatcher.UIThread.Post(() => LogoImage.Source = img);
            }
            catch
            {
                // встроенный logo-dark — без действий
            }
        });
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape and F4 are swallowed until acknowledgement; all other keys pass through.
        if (!_acknowledged && (e.Key == Key.Escape || e.Key == Key.F4))
        {
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        if (_acknowledged)
            return;

        // Background priority lets the current deactivation finish first. The flag is checked
        // again because acknowledgement may land in between.
        Dispatcher.UIThread.Post(() =>
        {
            if (_acknowledged)
                return;
            Topmost = true;
            Activate();
        }, DispatcherPriority.Background);
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!_acknowledged)
        {
            e.Cancel = true;
        }
    }

    public void ForceClose()
    {
        _acknowledged = true;
        Close();
    }

    private async void Acknowledge_Click(object? sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second acknowledgement while the first is awaited.
        AckBtn.IsEnabled = false;
        AckLabel.Text = "Отправка…";

        var ok = await _acknowledgeAsync(_dto.DeliveryId);
        if (!ok)
        {
            AckBtn.IsEnabled = true;
            AckLabel.Text = "Повторить подтверждение";
            HintText.Text = "Нет связи с сервером. Проверьте подключение и нажмите ещё раз.";
            HintText.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
            return;
        }

        _acknowledged = true;
        Close();
    }
}
