using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Signal.Server.Services;

/// <summary>Адреса и порт сервера: из настроек (Port, Https:*) и сетевых интерфейсов.</summary>
public static class NetworkInfo
{
    public const int DefaultPort = 5080;

    /// <summary>Порт, на котором слушает сервер (настройка Port).</summary>
    public static int HttpPort(IConfiguration config) =>
        int.TryParse(config["Port"], out var p) && p > 0 ? p : DefaultPort;

    /// <summary>HTTPS включён, когда TlsBootstrap нашёл или выпустил сертификат.</summary>
    public static bool HttpsEnabled(IConfiguration config) =>
        !string.IsNullOrWhiteSpace(config["Https:CertPath"]) && File.Exists(config["Https:CertPath"]);

    public static int Port(IConfiguration config) =>
        HttpsEnabled(config) && int.TryParse(config["Https:Port"], out var p) && p > 0 ? p : HttpPort(config);

    public static string Scheme(IConfiguration config) => HttpsEnabled(config) ? "https" : "http";

    public static List<string> Urls(IConfiguration config) =>
        LocalIPv4().Select(ip => $"{Scheme(config)}://{ip}:{Port(config)}").ToList();

    public static string PrimaryUrl(IConfiguration config) =>
        Urls(config).FirstOrDefault() ?? $"{Scheme(config)}://localhost:{Port(config)}";

    /// <summary>IPv4-адреса работающих интерфейсов; loopback — последним.</summary>
    public static List<string> LocalIPv4()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString())
            .Distinct()
            .ToList();
    }
}
