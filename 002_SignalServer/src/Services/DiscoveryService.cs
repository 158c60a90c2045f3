/*
 * A hosted background loop listens for UDP datagrams on port 41888 and answers any message
 * starting with Signal-discover with JSON holding a URL built from the server's network settings.
 * If the socket cannot be bound, the service logs a warning and returns, and the rest of the host
 * keeps running. Errors on a single datagram are logged at debug level, and the loop continues
 * until cancellation.
 */
namespace Signal.Server.Services;

using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

/// <summary>UDP-обнаружение сервера: клиент шлёт broadcast «Signal-discover»,
/// мы отвечаем своим адресом.</summary>
public class DiscoveryService : BackgroundService
{
    private const string Probe = "Signal-discover?";
    private readonly IConfiguration _config;
    private readonly ILogger<DiscoveryService> _log;

    public DiscoveryService(IConfiguration config, ILogger<DiscoveryService> log)
    {
        _config = config;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        UdpClient? udp = null;
        try
        {
            udp = new UdpClient();
            // ReuseAddress is set before Bind, because the option must come before binding to take
            // effect.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 41888));
            udp.EnableBroadcast = true;
            _log.LogInformation("Служба обнаружения слушает UDP:{Port}", 41888);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Не удалось запустить UDP-обнаружение (порт занят?)");
            udp?.Dispose();
            return;
        }
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(ct);
                var msg = Encoding.UTF8.GetString(result.Buffer);
                // This is a prefix test on the decoded text, so "Signal-discover?" and any longer
                // message starting the same way both qualify.
                if (!msg.StartsWith("Signal-discover"))
                {
                    continue;
                }
                var response = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    signal = "Signal",
                    name = "Signal Server",
                    url = BuildUrl(result.RemoteEndPoint.Address)
                });
                // The reply goes to the sender's own endpoint, so the client gets a unicast answer
                // on the port it sent from.
                await udp.SendAsync(response, response.Length, result.RemoteEndPoint);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during ReceiveAsync ends the loop. Any other exception only skips
                // the current datagram.
                break;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Ошибка обработки discovery-запроса");
            }
        }
        udp.Dispose();
    }

    /// <summary>Подсеть (/16) клиента сопоставляем с NIC сервера, иначе — первый.</summary>
    private string BuildUrl(IPAddress client)
    {
        var scheme = NetworkInfo.Scheme(_config);
        var port = NetworkInfo.Port(_config);
        var ips = NetworkInfo.LocalIPv4();
        var clientBytes = client.GetAddressBytes();
        // Picks the first local IPv4 address whose first two octets equal the client's. A client
        // whose address starts with 10.2 gets a local address that also starts with 10.2. An IPv6
        // client never matches, so it gets the first address, and "localhost" is used when there
        // is none.
        var match = ips.FirstOrDefault(ip =>
        {
            var b = IPAddress.Parse(ip).GetAddressBytes();
            return b.Length == 4 && clientBytes.Length == 4
                && b[0] == clientBytes[0] && b[1] == clientBytes[1];
        }) ?? ips.FirstOrDefault() ?? "localhost";
        return $"{scheme}://{match}:{port}";
    }
}
