using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Signal.Server.Api;
using Signal.Server.Data;
using Signal.Server.Hubs;
using Signal.Server.Services;

namespace Signal.Server;

public class Program
{
    public static async Task Main(string[] args)
    {
        var app = await BuildAsync(args);
        await app.RunAsync();
    }

    /// <summary>Сборка сервера: настройки из appsettings.server.json рядом с exe и командной строки.</summary>
    public static async Task<WebApplication> BuildAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory, // служба Windows стартует в system32
        });
        builder.Configuration
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.server.json"), optional: true)
            .AddCommandLine(args);
        builder.Host.UseWindowsService(o => o.ServiceName = "SignalServer");

        var config = builder.Configuration;
        var dbPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, config["Database"] ?? "signal.db"));
        var dataDir = Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!).FullName;

        var https = TlsBootstrap.Ensure(config);
        var port = NetworkInfo.HttpPort(config);
        builder.WebHost.ConfigureKestrel(k => k.ListenAnyIP(port, l =>
        {
            if (https) l.UseHttps(config["Https:CertPath"]!, config["Https:CertPassword"]);
        }));

        builder.Services.AddDbContext<AppDb>(o => o.UseSqlite($"Data Source={dbPath}"));
        builder.Services.AddSingleton<AdminTokenStore>();
        builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDir, "keys")));
        builder.Services.AddSingleton<LdapService>();
        builder.Services.AddSingleton(new BackupService(dbPath));
        builder.Services.AddSingleton<OnlineLicenseClient>();
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddHostedService<DiscoveryService>();
        builder.Services.AddHostedService<DeliveryScheduler>();
        builder.Services.AddSignalR();

        var app = builder.Build();

        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDb>();
            await db.Database.EnsureCreatedAsync();
            await SecurityBootstrap.EnsureAsync(db);
        }

        // Без токена открыты: вход, ping, чтение брендинга, хаб и статика.
        var tokens = app.Services.GetRequiredService<AdminTokenStore>();
        app.Use(async (ctx, next) =>
        {
            var req = ctx.Request;
            var open = !req.Path.StartsWithSegments("/api")
                       || (HttpMethods.IsPost(req.Method) && req.Path.Equals("/api/login", StringComparison.OrdinalIgnoreCase))
                       || (HttpMethods.IsGet(req.Method) && (req.Path.Equals("/api/ping", StringComparison.OrdinalIgnoreCase)
                                                             || req.Path.Equals("/api/branding", StringComparison.OrdinalIgnoreCase)));
            var auth = req.Headers.Authorization.ToString();
            if (!open && !tokens.Validate(auth.StartsWith("Bearer ") ? auth[7..].Trim() : null))
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
        app.UseStaticFiles();
        app.MapHub<ClientHub>("/hubs/client");
        app.MapApi();
        return app;
    }
}
