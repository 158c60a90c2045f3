/*
 * Prepares the server's startup state. SecurityBootstrap seeds the admin password hash and the
 * client installation key into Settings, without overwriting existing values. TlsBootstrap uses a
 * configured certificate, or finds or creates a self-signed PFX next to the executable and writes
 * its path, password and port into configuration. TrialMarker reconciles the first-run time across
 * the database value, two marker files and a registry value, keeps the earliest and writes it back
 * to each file location and the registry.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Signal.Server.Data;
using Signal.Server.Models;

namespace Signal.Server.Services;

/// <summary>
/// Стартовые настройки безопасности: при первом запуске задаётся пароль
/// администратора «admin» (в БД хранится только хеш) и генерируется ключ
/// установки клиентов.
/// </summary>
public static class SecurityBootstrap
{
    /// <summary>
    /// Only its hash is stored, and only on the first start.
    /// </summary>
    public const string DefaultPassword = "admin";

    /// <summary>
    /// Adds only missing keys, so running it on every start keeps an existing password or key; one
    /// save covers both additions.
    /// </summary>
    public static async Task EnsureAsync(AppDb db)
    {
        if (await db.Settings.FindAsync("adminPasswordHash") is null)
            db.Settings.Add(new Setting { Key = "adminPasswordHash", Value = PasswordHasher.Hash(DefaultPassword) });
        if (await db.Settings.FindAsync("clientKey") is null)
        {
            // 16 random bytes give a 32-character hex key.
            var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            db.Settings.Add(new Setting { Key = "clientKey", Value = key });
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns an empty string when the key is missing, which the hub's comparison always rejects.
    /// </summary>
    public static async Task<string> GetClientKeyAsync(AppDb db)
        => (await db.Settings.FindAsync("clientKey"))?.Value ?? "";
}

/// <summary>
/// Автоматически выпускает самоподписанный TLS-сертификат при первом запуске
/// и сохраняет его рядом с сервером.
/// </summary>
public static class TlsBootstrap
{
    /// <summary>True, если HTTPS можно включить (сертификат найден или выпущен).</summary>
    public static bool Ensure(IConfiguration config)
    {
        // An explicitly configured certificate file that exists is used as is, and the
        // configuration is left unchanged.
        if (!string.IsNullOrWhiteSpace(config["Https:CertPath"])
            && File.Exists(config["Https:CertPath"]))
            return true;

        // Only the literal "false", in any letter case, turns off automatic certificate creation.
        if (string.Equals(config["Https:Auto"], "false", StringComparison.OrdinalIgnoreCase))
            return false;

        var dir = AppContext.BaseDirectory;
        var certPath = Path.Combine(dir, "signal-cert.pfx");
        var passPath = Path.Combine(dir, "signal-cert.pwd");

        string password;
        // Both files must exist to reuse the certificate; if either is missing, a new certificate
        // and password are generated and both files are rewritten.
        if (File.Exists(certPath) && File.Exists(passPath))
        {
            password = File.ReadAllText(passPath).Trim();
        }
        else
        {
            password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var pfx = Generate(password);
            File.WriteAllBytes(certPath, pfx);
            File.WriteAllText(passPath, password);
        }

        var port = NetworkInfo.HttpPort(config);
        // These values are written into the in-memory configuration, so any code that reads it
        // afterwards picks up the generated certificate.
        config["Https:CertPath"] = certPath;
        config["Https:CertPassword"] = password;
        config["Https:Port"] = port.ToString();
        return true;
    }

    private static byte[] Generate(string password)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest(
            "CN=Signal Server",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        // A failure on the machine name is ignored, and each address that fails to parse is
        // skipped without stopping the rest.
        try { san.AddDnsName(Environment.MachineName); } catch { }
        foreach (var ip in NetworkInfo.LocalIPv4())
            try { san.AddIpAddress(IPAddress.Parse(ip)); } catch { }
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        // Marks the certificate as not a certificate authority; the key usage extension is marked
        // critical.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

        // The start time is set one day back, and the certificate stays valid for ten years from
        // that start.
        var nb = DateTimeOffset.UtcNow.AddDays(-1);
        using var cert = req.CreateSelfSigned(nb, nb.AddYears(10));
        return cert.Export(X509ContentType.Pfx, password);
    }
}

/// <summary>
/// Отметка первого запуска для пробного периода: хранится в файлах-маркерах
/// (ProgramData и AppData) и в ветке реестра HKLM. Берётся самая ранняя из
/// найденных отметок, включая значение из БД.
/// </summary>
public static class TrialMarker
{
    private const string RegPath = @"SOFTWARE\Signal";
    private const string RegName = "FirstRun";

    /// <summary>
    /// Yields a path only when the folder lookup succeeds, so a root that cannot be resolved is
    /// skipped.
    /// </summary>
    private static IEnumerable<string> MarkerPaths()
    {
        foreach (var root in new[] { Environment.SpecialFolder.CommonApplicationData,
                                     Environment.SpecialFolder.LocalApplicationData })
        {
            string? p = null;
            try { p = Path.Combine(Environment.GetFolderPath(root), "Signal", ".state"); } catch { }
            if (p != null) yield return p;
        }
    }

    /// <summary>Возвращает наиболее раннюю из найденных отметок и дублирует её во все маркеры.</summary>
    public static DateTime Ensure(DateTime? dbValue)
    {
        // Candidates come from the database value, each marker file that exists and parses, and
        // the registry.
        var candidates = new List<DateTime>();
        if (dbValue is { } d) candidates.Add(d);

        foreach (var path in MarkerPaths())
        {
            try
            {
                if (File.Exists(path) && DateTime.TryParse(File.ReadAllText(path).Trim(), out var t))
                    candidates.Add(t);
            }
            catch { }
        }
        candidates.AddRange(ReadRegistry());

        // With no candidate at all, the current time becomes the first run; otherwise the earliest
        // one wins, so deleting some markers cannot move the date later.
        var earliest = candidates.Count > 0 ? candidates.Min() : DateTime.Now;
        // The round-trip "o" format is what DateTime.TryParse reads back on the next start.
        var iso = earliest.ToString("o");
        foreach (var path in MarkerPaths())
        {
            // Write failures, such as missing rights to the shared application data folder, are
            // ignored for each path.
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, iso); } catch { }
        }
        WriteRegistry(iso);
        return earliest;
    }

    /// <summary>
    /// Yields at most one value. The yield sits outside the try because C# does not allow yield
    /// inside a try block that has a catch clause.
    /// </summary>
    private static IEnumerable<DateTime> ReadRegistry()
    {
        DateTime? result = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegPath);
            if (key?.GetValue(RegName) is string s && DateTime.TryParse(s, out var t))
                result = t;
        }
        catch { }
        if (result is { } r) yield return r;
    }

    /// <summary>
    /// Registry write errors are ignored like the file writes, so Ensure never fails because of
    /// marker storage.
    /// </summary>
    private static void WriteRegistry(string iso)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegPath);
            key?.SetValue(RegName, iso);
        }
        catch { }
    }
}
