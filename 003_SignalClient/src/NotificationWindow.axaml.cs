/*
 * Shows one notice in a borderless, always-on-top window that stays open until the server accepts
 * the user's confirmation. The constructor fills in the text from the NotificationDto. It picks
 * the header and button colours from the priority and the brand accents, shows the bundled logo
 * and later swaps in a downloaded one, and chooses between fullscreen and a card-sized window. The
 * _acknowledged flag is the single gate: OnClosing, OnKeyDown and OnDeactivated all block or undo
 * leaving while it is false. Only a successful acknowledgement or ForceClose sets it, and both do
 * so before calling Close.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Signal.Client.Services;

namespace Signal.Client
{
    /// <summary>
    /// Модальное окно поверх всех окон: пользователь должен ознакомиться
    /// и нажать «Ознакомлен» — окно нельзя закрыть иначе (Esc/крестик).
    /// Вид — логотип вверху и подпись «Calrovex.dev» внизу.
    /// </summary>
    public partial class NotificationWindow : Window
    {
        /// <summary>
        /// Shared by every window for logo downloads; the 5-second timeout caps how long a slow
        /// logo host can delay the swap, after which the default logo simply stays.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        { Timeout = TimeSpan.FromSeconds(5) };

        private readonly NotificationDto _dto;
        private readonly Func<int, Task<bool>> _acknowledgeAsync;
        /// <summary>
        /// Starts false; once true it is never reset, and every close-blocking check reads it.
        /// </summary>
        private bool _acknowledged;
        public int NotificationId => _dto.NotificationId;

        /// <summary>Пустой конструктор — нужен XAML-препроцессору Avalonia.</summary>
        public NotificationWindow() : this(new NotificationDto { Title = "Уведомление", Body = "…" }, _ => Task.FromResult(true)) { }

        public NotificationWindow(NotificationDto dto, Func<int, Task<bool>> acknowledgeAsync)
        {
            _dto = dto;
            _acknowledgeAsync = acknowledgeAsync;
            InitializeComponent();

            TitleText.Text = dto.Title;
            BodyText.Text = dto.Body;
            // Отображаемая организация — из названия бренда дашборда (фавикон/имя),
            // иначе стандартная подпись продукта (без захардкода «FenviDex»).
            OrgLabel.Text = string.IsNullOrWhiteSpace(dto.OrgName) ? "Система уведомлений Signal" : dto.OrgName;
            // A UTC time is shown in the machine's zone, e.g. 09:00 UTC becomes 12:00 at UTC+3;
            // Local or Unspecified values are shown unchanged.
            var local = dto.ScheduledAt.Kind == DateTimeKind.Utc ? dto.ScheduledAt.ToLocalTime() : dto.ScheduledAt;
            TimeText.Text = local.ToString("dd.MM.yyyy HH:mm");
            if (!string.IsNullOrWhiteSpace(dto.BrandName)) BrandFooter.Text = dto.BrandName!;

            LoadLogo(dto.LogoUrl);
            ApplyBrandingAndPriority(dto);

            // Only the exact string "Modal" gives a card-sized window with no dimmed backdrop; any
            // other value, null included, goes fullscreen with the root grid's translucent fill
            // covering the screen.
            if (dto.DisplayMode == "Modal")
            {
                Root.Background = Brushes.Transparent;
                SizeToContent = SizeToContent.WidthAndHeight;
            }
            else
            {
                WindowState = WindowState.FullScreen;
            }

            // Both handlers are attached last, so the window cannot be closed or left until it is
            // acknowledged.
            Closing += OnClosing;
            Deactivated += OnDeactivated;
        }

        private void ApplyBrandingAndPriority(NotificationDto dto)
        {
            // These defaults apply when the accent is missing or fails ParseColor.
            var accent = ParseColor(dto.Accent, Color.FromRgb(99, 102, 241));
            var accent2 = ParseColor(dto.Accent2, Color.FromRgb(79, 70, 229));
            // Priority sets only the header strip: Critical red, High amber, Low slate, and any
            // other value uses the brand accents; the button always uses the accents.
            var (from, to) = dto.Priority switch
            {
                "Critical" => (Color.FromRgb(239, 68, 68), Color.FromRgb(185, 28, 28)),
                "High" => (Color.FromRgb(245, 158, 11), Color.FromRgb(217, 119, 6)),
                "Low" => (Color.FromRgb(100, 116, 139), Color.FromRgb(71, 85, 105)),
                _ => (accent, accent2),
            };
            Header.Background = Gradient(from, to);
            AckBtn.Background = Gradient(accent, accent2);
        }

        private static LinearGradientBrush Gradient(Color from, Color to) => new()
        {
            StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
            EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(from, 0),
                new GradientStop(to, 1),
            },
        };

        private static Color ParseColor(string? hex, Color fallback)
        {
            try
            {
                // A leading '#' is required, so named colours such as "red" get the fallback;
                // malformed hex throws inside Color.Parse and is caught.
                if (!string.IsNullOrWhiteSpace(hex) && hex.StartsWith("#")) return Color.Parse(hex);
            }
            catch { /* невалидный цвет — дефолт */ }
            return fallback;
        }

        private void LoadLogo(string? logoUrl)
        {
            // логотип по умолчанию
            using var asset = AssetLoader.Open(new Uri("avares://SignalClient/Assets/logo-dark-256.png"));
            // The bundled logo is set synchronously first, so the image is never empty while a
            // remote one loads.
            LogoImage.Source = new Bitmap(asset);
            // Empty or relative URLs keep the default.
            if (string.IsNullOrWhiteSpace(logoUrl) || !Uri.TryCreate(logoUrl, UriKind.Absolute, out var logoUri)) return;
            // A URL pointing at the same dark logo path is skipped because that image is already
            // shown.
            if (logoUrl.Contains("/assets/logo-dark", StringComparison.OrdinalIgnoreCase)) return;
            // Downloaded on the thread pool; the bitmap is handed to the UI thread because
            // controls may only be touched there. Any failure leaves the default.
            _ = Task.Run(async () =>
            {
                try
                {
                    var bytes = await Http.GetByteArrayAsync(logoUri);
                    using var ms = new System.IO.MemoryStream(bytes);
                    var bmp = new Bitmap(ms);
                    Dispatcher.UIThread.Post(() => LogoImage.Source = bmp);
                }
                catch { }
            });
        }

        // -------------------------------------------------------------
        // Блокировка закрытия без подтверждения
        // -------------------------------------------------------------

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Esc / F4 не закрывают модальное окно — только «Ознакомлен»
            if (!_acknowledged && (e.Key == Key.Escape || e.Key == Key.F4))
            {
                // Returning without calling the base handler swallows the key.
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        private void OnDeactivated(object? sender, EventArgs e)
        {
            if (_acknowledged) return;
            // Не даём окну уйти под другие окна / свернуться, пока не ознакомлено.
            Dispatcher.UIThread.Post(() =>
            {
                // Re-checked because the user may acknowledge before this Background-priority
                // callback runs.
                if (_acknowledged) return;
                Topmost = true;
                Activate();
            }, DispatcherPriority.Background);
        }

        private void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            // This cancels every close, including programmatic Close(), so callers must set the
            // flag first.
            if (!_acknowledged) e.Cancel = true;
        }

        /// <summary>Вызывается после успешного подтверждения сервером.</summary>
        public void ForceClose()
        {
            // Set before Close, otherwise OnClosing would cancel it.
            _acknowledged = true;
            Close();
        }

        private async void Acknowledge_Click(object? sender, RoutedEventArgs e)
        {
            // Disabled while awaiting so repeated clicks cannot send duplicate confirmations; note
            // that DeliveryId, not NotificationId, is sent.
            AckBtn.IsEnabled = false;
            AckLabel.Text = "Отправка…";
            var ok = await _acknowledgeAsync(_dto.DeliveryId);
            // On failure the button is re-enabled for a retry and the hint turns red; the window
            // stays open.
            if (!ok)
            {
                // без связи — окно продолжает висеть, пока не подтвердят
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
}
