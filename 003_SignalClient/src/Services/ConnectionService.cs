using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace Signal.Client.Services;

/// <summary>
/// Подключение к хабу /hubs/client: регистрация (имя ПК, пользователь, ключ установки, секрет ПК),
/// приём уведомлений и отмен, подтверждения. При обрыве переподключается, пока не выйдет; если адрес
/// не задан в настройках, перед попыткой ищет сервер заново и сообщает о новом адресе (ServerChanged).
/// Самоподписанный сертификат сервера принимается.
/// </summary>
public sealed class ConnectionService
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>Секрет ПК, выданный сервером при первой регистрации.</summary>
    public static readonly string SecretPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Signal", "machine.secret");

    private readonly string _clientKey;
    private readonly string _configuredUrl;
    private string _serverUrl;
    private HubConnection? _hub;

    public event Action<NotificationDto>? NotificationReceived;
    public event Action<int>? NotificationCancelled;
    public event Action<bool>? ConnectionStateChanged;
    public event Action<string>? ServerChanged;

    public ConnectionService(string serverUrl, string clientKey, string configuredUrl)
    {
        _serverUrl = serverUrl;
        _clientKey = clientKey;
        _configuredUrl = configuredUrl;
    }

    public async Task StartAsync()
    {
        while (!await TryConnectAsync())
        {
            await Task.Delay(RetryDelay);
            await RediscoverAsync();
        }
    }

    private async Task RediscoverAsync()
    {
        if (!string.IsNullOrWhiteSpace(_configuredUrl)) return;
        var url = await ServerDiscovery.ResolveAsync("", CancellationToken.None);
        if (url == _serverUrl) return;
        _serverUrl = url;
        AgentLog.Info($"Сервер сменил адрес: {url}");
        ServerChanged?.Invoke(url);
    }

    private async Task<bool> TryConnectAsync()
    {
        var hub = new HubConnectionBuilder()
            .WithUrl(_serverUrl.TrimEnd('/') + "/hubs/client", o =>
            {
                o.HttpMessageHandlerFactory = _ => new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
                o.WebSocketConfiguration = ws => ws.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            })
            .Build();
        hub.On<NotificationDto>("ShowNotification", dto => NotificationReceived?.Invoke(dto));
        hub.On<int>("CancelNotification", id => NotificationCancelled?.Invoke(id));
        try
        {
            await hub.StartAsync();
            var secret = await hub.InvokeAsync<string>("Register", Environment.MachineName, Environment.UserName,
                _clientKey, File.Exists(SecretPath) ? File.ReadAllText(SecretPath).Trim() : "");
            Directory.CreateDirectory(Path.GetDirectoryName(SecretPath)!);
            File.WriteAllText(SecretPath, secret);
            _hub = hub;
            hub.Closed += OnClosedAsync;
            AgentLog.Info($"Подключено к {_serverUrl}");
            ConnectionStateChanged?.Invoke(true);
            return true;
        }
        catch (Exception ex)
        {
            AgentLog.Warn($"Не удалось подключиться к {_serverUrl}", ex);
            await hub.DisposeAsync();
            return false;
        }
    }

    private async Task OnClosedAsync(Exception? error)
    {
        AgentLog.Warn("Связь с сервером потеряна", error);
        ConnectionStateChanged?.Invoke(false);
        _hub = null;
        await Task.Delay(RetryDelay);
        await RediscoverAsync();
        _ = StartAsync();
    }

    /// <summary>True только если сервер принял подтверждение.</summary>
    public async Task<bool> AcknowledgeAsync(int deliveryId)
    {
        try
        {
            if (_hub is not { State: HubConnectionState.Connected } hub) return false;
            await hub.InvokeAsync("Acknowledge", deliveryId);
            return true;
        }
        catch (Exception ex)
        {
            AgentLog.Warn($"Подтверждение доставки {deliveryId} не принято", ex);
            return false;
        }
    }

    public async Task ConfirmDeliveredAsync(int deliveryId)
    {
        try
        {
            if (_hub is { State: HubConnectionState.Connected } hub)
                await hub.InvokeAsync("ConfirmDelivered", deliveryId);
        }
        catch (Exception ex)
        {
            AgentLog.Warn($"Не удалось сообщить о доставке {deliveryId}", ex);
        }
    }
}
