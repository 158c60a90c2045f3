using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Signal.Client.Services;

/// <summary>
/// Адрес сервера: заданный в config.json, иначе UDP-обнаружение — запрос «Signal-discover?» на порт
/// 41888 по адресу из переменной SIGNAL_DISCOVERY_ADDRESS (по умолчанию широковещательный),
/// ответ {signal, name, url}. Повторяется до ответа или отмены.
/// </summary>
public static class ServerDiscovery
{
    public const int Port = 41888;
    private static readonly byte[] Probe = Encoding.UTF8.GetBytes("Signal-discover?");

    public static async Task<string> ResolveAsync(string configuredUrl, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(configuredUrl)) return configuredUrl.Trim();
        var target = new IPEndPoint(
            IPAddress.TryParse(Environment.GetEnvironmentVariable("SIGNAL_DISCOVERY_ADDRESS"), out var a) ? a : IPAddress.Broadcast, Port);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
                await udp.SendAsync(Probe, Probe.Length, target);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                while (true)
                {
                    var answer = await udp.ReceiveAsync(timeout.Token);
                    using var doc = JsonDocument.Parse(answer.Buffer);
                    if (doc.RootElement.TryGetProperty("signal", out var s) && s.GetString() == "Signal"
                        && doc.RootElement.TryGetProperty("url", out var url) && !string.IsNullOrEmpty(url.GetString()))
                    {
                        AgentLog.Info($"Сервер найден в сети: {url.GetString()}");
                        return url.GetString()!;
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (Exception ex) when (ex is SocketException or JsonException)
            {
                AgentLog.Warn("Ошибка UDP-обнаружения сервера", ex);
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
            }
        }
    }
}
