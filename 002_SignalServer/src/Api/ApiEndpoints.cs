/*
 * Serves the server's HTTP JSON API under /api: admin login, public ping, branding and server
 * info, client installer download, backups, LDAP settings, licensing, the dashboard and the
 * notification, history, computer, group, template, event-log and settings screens. Every route
 * hangs off one route group and gets its AppDb context and services through minimal-API parameter
 * binding. Settings live in a key/value table, and UpsertSettingAsync only stages rows, so each
 * handler that writes settings ends with one SaveChangesAsync. Cancelling or deleting
 * notifications saves first and then broadcasts "CancelNotification" with the id to every SignalR
 * client. The list screens share ClampPaging for bounds and ToListItemAsync for row shaping.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Signal.Server.Data;
using Signal.Server.Hubs;
using Signal.Server.Models;
using Signal.Server.Services;

namespace Signal.Server.Api;

/// <summary>
/// Static holder for the route-mapping extension and its private helpers and request records; it
/// keeps no state beyond the installer download name constant.
/// </summary>
public static class ApiEndpoints
{
    // имя файла установщика клиента при скачивании
    private const string AgentSetupFileName = "Signal-Agent-Setup.exe";

    /// <summary>
    /// Extension method called once on the built app; every route registered below gets the /api
    /// prefix from the group, and each request gets its own AppDb.
    /// </summary>
    public static void MapApi(this WebApplication app)
    {
        var api = app.MapGroup("/api");

        // вход администратора: возвращает токен
        api.MapPost("/login", async (LoginRequest req, AppDb db, AdminTokenStore tokens) =>
        {
            // The stored value is a hash, not the password; when no adminPasswordHash row exists
            // the login is refused outright, so no password works until PUT /settings has written
            // a hash.
            var hash = (await db.Settings.FindAsync("adminPasswordHash"))?.Value;
            // A missing password in the body is checked as an empty string instead of throwing.
            if (hash == null || !PasswordHasher.Verify(req.Password ?? "", hash))
                return Results.Unauthorized();
            // A token is issued on each successful login; PUT /settings with a new password calls
            // RevokeAll on this same store.
            return Results.Ok(new { token = tokens.Issue() });
        });

        // публичная проверка доступности / диагностика
        api.MapGet("/ping", () => Results.Ok(new { app = "Signal", role = "server", version = AppVersion.Current }));

        // брендирование (публично: нужно и до логина, и из окна клиента)
        api.MapGet("/branding", async (AppDb db) =>
        {
            // Only the fields listed below are copied into the response, so a new brand property
            // also needs a line here.
            var b = await Branding.LoadAsync(db);
            return Results.Ok(new
            {
                brandName = b.BrandName, orgName = b.OrgName, accent = b.Accent,
                accent2 = b.Accent2, footerText = b.FooterText,
                logoDark = b.LogoDark, logoLight = b.LogoLight,
            });
        });

        // сведения о сервере
        api.MapGet("/serverinfo", (IConfiguration config) => Results.Ok(new
        {
            port = NetworkInfo.Port(config),
            scheme = NetworkInfo.Scheme(config),
            https = NetworkInfo.HttpsEnabled(config),
            url = NetworkInfo.PrimaryUrl(config),
            urls = NetworkInfo.Urls(config),
            managementPort = 41888,
            version = AppVersion.Current,
        }));

        // файл установщика клиента: статус готовности
        api.MapGet("/agent/status", async (AppDb db, IWebHostEnvironment env, IConfiguration config) =>
        {
            // A missing clientKey setting becomes an empty string, and the fallback download name
            // is then "SignalAgent-.exe".
            var clientKey = (await db.Settings.FindAsync("clientKey"))?.Value ?? "";
            // Both file lookups run on every request, so placing or removing a file on disk
            // changes the answer without a restart.
            var setup = FindAgentSetup(env, config);
            var exe = FindClientExe(env, config);
            // available is true when either file exists; when the setup exists its name wins,
            // matching what /agent/download sends.
            return Results.Ok(new
            {
                clientKey,
                available = setup != null || exe != null,
                hasSetup = setup != null,
                fileName = setup != null ? AgentSetupFileName : $"SignalAgent-{clientKey}.exe",
                url = NetworkInfo.PrimaryUrl(config),
            });
        });

        // файл параметров клиента
        api.MapGet("/agent/config", async (AppDb db, IConfiguration config) =>
        {
            var clientKey = (await db.Settings.FindAsync("clientKey"))?.Value ?? "";
            // The url is the server's configured primary address, not the address the caller used;
            // the JSON is indented for readability.
            var json = JsonSerializer.Serialize(new
            {
                url = NetworkInfo.PrimaryUrl(config),
                clientKey,
            }, new JsonSerializerOptions { WriteIndented = true });
            // Returned as a UTF-8 attachment named config.json.
            return Results.File(System.Text.Encoding.UTF8.GetBytes(json), "application/json", "config.json");
        });

        // файл установщика + trailer с адресом сервера
        api.MapGet("/agent/download", async (string? url, AppDb db, IWebHostEnvironment env, IConfiguration config) =>
        {
            var clientKey = (await db.Settings.FindAsync("clientKey"))?.Value ?? "";
            var setup = FindAgentSetup(env, config);
            if (setup != null)
            {
                var serverUrl = Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme is "http" or "https")
                    ? url!.TrimEnd('/') : NetworkInfo.PrimaryUrl(config);
                // AgentSetupConfig.Build turns the address and client key into bytes appended
                // after the installer, so the same file on disk is reused and each download
                // carries its own values at the end.
                var trailer = AgentSetupConfig.Build(serverUrl, clientKey);
                // The whole installer is copied into the response body first and the trailer is
                // written last, after the final installer byte.
                return Results.Stream(async body =>
                {
                    // The file handle is disposed before the trailer is written.
                    await using (var file = File.OpenRead(setup))
                        await file.CopyToAsync(body);
                    await body.WriteAsync(trailer);
                }, "application/octet-stream", AgentSetupFileName);
            }

            // With no setup present the plain client executable is sent instead, named with the
            // client key.
            var exe = FindClientExe(env, config);
            if (exe == null)
                return Results.NotFound(new { error = "Файл клиента не размещён на сервере. См. раздел «Подключение клиентов»." });
            // The framework disposes the opened stream once the response has been written.
            return Results.File(File.OpenRead(exe), "application/octet-stream", $"SignalAgent-{clientKey}.exe");
        });

        // список резервных копий
        api.MapGet("/backups", (BackupService backup) => Results.Ok(
            backup.ListBackups().Select(b => new { fileName = b.FileName, size = b.Size, createdAt = b.CreatedAt })));

        // создать резервную копию сейчас (вручную)
        api.MapPost("/backups", (BackupService backup, AppDb db) =>
        {
            // CreateBackup runs synchronously; the log entry is added only after it returns, so an
            // exception leaves no event row.
            var info = backup.CreateBackup("manual");
            db.Events.Add(new EventLog { Type = "system", Message = $"Создана резервная копия базы ({info.FileName})" });
            db.SaveChanges();
            return Results.Ok(new { fileName = info.FileName, size = info.Size, createdAt = info.CreatedAt });
        });

        // скачать копию (файл БД)
        api.MapGet("/backups/download", (string name, BackupService backup) =>
        {
            // A null path from BackupPath means the name was not resolved and maps to 404; the
            // download name comes from the resolved path, not from the query string.
            var path = backup.BackupPath(name);
            return path == null
                ? Results.NotFound()
                : Results.File(File.OpenRead(path), "application/octet-stream", Path.GetFileName(path));
        });

        // ---------------------------------------------------------------
        // LDAP / Active Directory — настройки
        // ---------------------------------------------------------------
        api.MapGet("/ldap", async (AppDb db, LdapService ldap) =>
        {
            // The bind password is never returned; the UI only learns whether one is stored.
            var s = await ldap.LoadAsync(db);
            return Results.Ok(new
            {
                host = s.Host, port = s.Port, useSsl = s.UseSsl, baseDn = s.BaseDn, bindDn = s.BindDn,
                hasPassword = !string.IsNullOrEmpty(s.BindPassword),
            });
        });

        api.MapPut("/ldap", async (LdapConfigRequest req, AppDb db, LdapService ldap) =>
        {
            // Every field is overwritten on save: a missing host, base DN or bind DN becomes an
            // empty string, a missing port becomes 389 and a missing SSL flag becomes false.
            await UpsertSettingAsync(db, "ldap.host", req.Host ?? "");
            await UpsertSettingAsync(db, "ldap.port", (req.Port ?? 389).ToString());
            await UpsertSettingAsync(db, "ldap.ssl", (req.UseSsl ?? false) ? "true" : "false");
            await UpsertSettingAsync(db, "ldap.baseDn", req.BaseDn ?? "");
            await UpsertSettingAsync(db, "ldap.bindDn", req.BindDn ?? "");
            // The password is replaced only when a non-empty value is sent, so the form can be
            // saved without typing it again; it is stored in the form that ProtectPassword
            // returns.
            if (!string.IsNullOrEmpty(req.BindPassword))
                await UpsertSettingAsync(db, "ldap.bindPassword", ldap.ProtectPassword(req.BindPassword));
            // One SaveChangesAsync commits all the staged upserts together.
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        // тест подключения к контроллеру домена
        api.MapPost("/ldap/test", async (AppDb db, LdapService ldap) =>
        {
            // The test uses the stored settings, so form edits must be saved with PUT /ldap before
            // testing them.
            var s = await ldap.LoadAsync(db);
            var (ok, info) = ldap.Test(s);
            return Results.Ok(new { success = ok, info });
        });

        // загрузить список компьютеров из домена
        api.MapPost("/ldap/import-computers", async (AppDb db, LdapService ldap) =>
        {
            var s = await ldap.LoadAsync(db);
            var (imported, linked, error) = await ldap.ImportComputersAsync(db, s);
            // Any error text from the import becomes a 400 with that message; otherwise the counts
            // of imported and linked computers are returned.
            if (error != null) return Results.BadRequest(new { error });
            return Results.Ok(new { imported, linked });
        });

        // ---------------------------------------------------------------
        // Лицензия
        // ---------------------------------------------------------------
        api.MapGet("/license", async (AppDb db, LicenseService lic, OnlineLicenseClient online) =>
        {
            // expiry is sent as yyyy-MM-dd or null, and deviceId comes from MachineId.Get on this
            // server.
            var info = await lic.GetAsync(db);
            return Results.Ok(new
            {
                state = info.State, type = info.Type,
                expiry = info.Expiry?.ToString("yyyy-MM-dd"), days = info.TrialDaysLeft,
                active = info.Active, onlineEnabled = online.Enabled, deviceId = MachineId.Get(),
            });
        });

        // применить ключ вручную
        api.MapPut("/license", async (LicenseRequest req, AppDb db, LicenseService lic) =>
        {
            // A null key is passed as an empty string; success gives an empty 200 and failure
            // gives a 400 with the service's error text.
            var (ok, error) = await lic.SetKeyAsync(db, req.Key ?? "");
            return ok ? Results.Ok() : Results.BadRequest(new { error });
        });

        // активировать лицензию онлайн
        api.MapPost("/license/activate-online", async (LicenseRequest req, AppDb db, LicenseService lic) =>
        {
            // Same shape as the manual key route, but the check goes through the online activation
            // path.
            var (ok, error) = await lic.ActivateOnlineAsync(db, req.Key ?? "");
            return ok ? Results.Ok() : Results.BadRequest(new { error });
        });

        // ---------------------------------------------------------------
        // Дашборд
        // ---------------------------------------------------------------
        api.MapGet("/dashboard", async (AppDb db) =>
        {
            // Local server time is used throughout, so the week and month boundaries follow the
            // server clock.
            var now = DateTime.Now;
            var weekAgo = now.AddDays(-7);

            var totalCount = await db.Notifications.CountAsync();
            var scheduledCount = await db.Notifications.CountAsync(n => n.Status == NotificationStatus.Scheduled);
            var deliveredCount = await db.Deliveries.CountAsync(d => d.Status == DeliveryStatus.Delivered);

            // доставки уведомлений за последнюю неделю (кроме отменённых)
            var recent = await db.Deliveries
                .Where(d => d.Notification.ScheduledAt >= weekAgo && d.Notification.Status != NotificationStatus.Cancelled)
                .ToListAsync();
            // Share of acknowledged deliveries as a percentage with one decimal, reported as 100
            // when there are none; e.g. 3 acknowledged of 7 gives 300/7 = 42.857…, rounded to
            // 42.9. The filter above only bounds ScheduledAt from below, so notifications
            // scheduled after now are counted too.
            var confirmRate = recent.Count == 0 ? 100.0
                : Math.Round(100.0 * recent.Count(d => d.Status == DeliveryStatus.Acknowledged) / recent.Count, 1);

            // календарь: прошлый, текущий и следующий месяц
            var monthStart = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
            // The window runs from the first day of the previous month up to, but excluding, the
            // first day of the month after next; for a current month of March it covers February 1
            // through April 30.
            var monthEnd   = new DateTime(now.Year, now.Month, 1).AddMonths(2);

            // Only four columns are read; date formatting happens in memory after ToListAsync.
            var calendarRows = await db.Notifications
                .Where(n => n.ScheduledAt >= monthStart && n.ScheduledAt < monthEnd).OrderBy(n => n.ScheduledAt)
                .Select(n => new { n.Id, n.Title, n.ScheduledAt, n.Status })
                .ToListAsync();

            // The eight newest log entries by Id, returned as whole entities.
            var events = await db.Events.OrderByDescending(e => e.Id).Take(8).ToListAsync();

            // Date and time are split into d and t strings for the calendar view, and status is
            // sent as the enum name.
            var calendar = calendarRows.Select(n => new
            {
                n.Id,
                n.Title,
                d = n.ScheduledAt.ToString("yyyy-MM-dd"),
                t = n.ScheduledAt.ToString("HH:mm"),
                status = n.Status.ToString(),
            });

            return Results.Ok(new
            {
                total = totalCount,
                scheduled = scheduledCount,
                confirmRate,
                delivered = deliveredCount,
                calendar,
                events,
            });
        });

        // ---------------------------------------------------------------
        // Уведомления
        // ---------------------------------------------------------------

        // лёгкий статус
        api.MapGet("/status", async (AppDb db) => Results.Ok(new
        {
            online = await db.Computers.CountAsync(c => c.IsOnline),
            total = await db.Computers.CountAsync(),
            active = await db.Notifications.CountAsync(n =>
                n.Status == NotificationStatus.Sending || n.Status == NotificationStatus.Delivered),
        }));

        // page and pageSize come from the query with defaults 1 and 10; search and status are
        // optional filters.
        api.MapGet("/notifications", async (AppDb db, string? search, string? status, int page = 1, int pageSize = 10) =>
        {
            (page, pageSize) = ClampPaging(page, pageSize);
            // Deliveries are loaded because ToListItemAsync counts them for each notification.
            IQueryable<Notification> q = db.Notifications.Include(n => n.Deliveries).AsQueryable();
            if (!string.IsNullOrWhiteSpace(search))
                q = q.Where(n => n.Title.Contains(search) || n.Body.Contains(search));
            // The status name is parsed case-insensitively; an unknown name is ignored and the
            // list stays unfiltered instead of returning an error.
            if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<NotificationStatus>(status, true, out var st))
                q = q.Where(n => n.Status == st);
                
            // The total is counted on the filtered query before paging, so it covers every match,
            // not just this page.
            var totalCount = await q.CountAsync();
            // Newest scheduled first; page 3 with size 10 skips 20 rows and takes up to 10.
            var items = await q.OrderByDescending(n => n.ScheduledAt)
                .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
                
            var result = new List<object>();
            // Items are shaped one at a time because each conversion awaits its own queries on
            // this one context, and EF Core does not allow concurrent operations on a context.
            foreach (var n in items)
                result.Add(await ToListItemAsync(db, n));
            return Results.Ok(new { totalCount, page, pageSize, items = result });
        });

        // одно уведомление с доставками по компьютерам
        api.MapGet("/notifications/{id:int}", async (int id, AppDb db) =>
        {
            // Each delivery's computer is loaded as well, because the nested computer fields below
            // read it.
            var n = await db.Notifications
                .Include(x => x.Deliveries).ThenInclude(d => d.Computer)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (n == null) return Results.NotFound();

            // targetIds is stored as JSON text and parsed back; daysOfWeek is emitted only when
            // the mask passes DaysOfWeekMask.IsValid, otherwise null; seriesCount is 1 for a
            // standalone notification, else the number of rows sharing its SeriesId.
            return Results.Ok(new
            {
                id = n.Id, n.Title, n.Body, n.ScheduledAt, n.DisplayMode, n.Priority, n.Recurrence,
                n.TargetType, targetIds = JsonSerializer.Deserialize<List<int>>(n.TargetIds),
                n.Status, n.CreatedAt, n.SeriesId,
                daysOfWeek = n.DaysOfWeekMask is int mask && DaysOfWeekMask.IsValid(mask) ? DaysOfWeekMask.ToIsoDays(mask) : null,
                seriesCount = n.SeriesId == null ? 1 : await db.Notifications.CountAsync(x => x.SeriesId == n.SeriesId),
                deliveries = n.Deliveries.Select(d => new
                    {
                        id = d.Id,
                        d.Status,
                        d.DeliveredAt,
                        d.AcknowledgedAt,
                        computer = new
                        {
                            id = d.Computer.Id,
                            machineName = d.Computer.MachineName,
                            userName = d.Computer.UserName,
                            isOnline = d.Computer.IsOnline,
                        },
                    }),
            });
        });

        api.MapPost("/notifications", async (NotificationRequest req, AppDb db, LicenseService lic) =>
        {
            // без активной лицензии отправка запрещена (мониторинг остаётся доступен)
            var licInfo = await lic.GetAsync(db);
            // Creating notifications needs an active license and is answered with 402 otherwise;
            // the update, cancel and delete routes below do not check it.
            if (!licInfo.Active)
                return Results.Json(new { error = "Требуется лицензия. Введите ключ в разделе «Настройки»." }, statusCode: 402);

            // The current local time is passed in, and the outcome carries an id, an optional
            // series id and the number of notifications written.
            var outcome = await NotificationWriteService.CreateAsync(db, req, DateTime.Now);
            if (!outcome.Ok) return Results.BadRequest(new { error = outcome.Error });
            return Results.Ok(new { id = outcome.Id, seriesId = outcome.SeriesId, count = outcome.Count });
        });

        // изменить уведомление
        api.MapPut("/notifications/{id:int}", async (int id, NotificationRequest req, AppDb db) =>
        {
            // Found is checked before Ok, so a missing id gives 404 rather than a validation 400.
            var outcome = await NotificationWriteService.UpdateAsync(db, id, req);
            if (!outcome.Found) return Results.NotFound();
            if (!outcome.Ok) return Results.BadRequest(new { error = outcome.Error });
            return Results.Ok();
        });

        api.MapPost("/notifications/{id:int}/cancel", async (int id, AppDb db, IHubContext<ClientHub> hub) =>
        {
            var n = await db.Notifications.Include(x => x.Deliveries).FirstOrDefaultAsync(x => x.Id == id);
            if (n == null) return Results.NotFound();
            // Only the status changes; the row and its deliveries stay, so the notification still
            // appears in history, which leaves out only Scheduled ones.
            n.Status = NotificationStatus.Cancelled;
            db.Events.Add(new EventLog { Type = "cancelled", Message = $"Уведомление «{n.Title}» отменено" });
            await db.SaveChangesAsync();
            // The broadcast runs after the save and goes to every connected client, not only the
            // targeted ones; each client receives just the notification id.
            await hub.Clients.All.SendAsync("CancelNotification", n.Id);
            return Results.Ok();
        });

        // отменить не отправленные копии серии
        api.MapPost("/notifications/{id:int}/cancel-series", async (int id, AppDb db, IHubContext<ClientHub> hub) =>
        {
            var res = await NotificationWriteService.CancelSeriesAsync(db, id);
            // Null means the id was not found; otherwise each id the service reports as cancelled
            // is broadcast in turn.
            if (res == null) return Results.NotFound();
            foreach (var cid in res.CancelledIds)
                await hub.Clients.All.SendAsync("CancelNotification", cid);
            return Results.Ok(new { cancelled = res.Cancelled });
        });

        api.MapDelete("/notifications/{id:int}", async (int id, AppDb db, IHubContext<ClientHub> hub) =>
        {
            var n = await db.Notifications.FindAsync(id);
            if (n == null) return Results.NotFound();
            // The row is removed for good, unlike the cancel route, which only changes its status.
            db.Notifications.Remove(n);
            await db.SaveChangesAsync();
            // если окно на клиенте ещё открыто — убираем его через SignalR
            await hub.Clients.All.SendAsync("CancelNotification", id);
            return Results.Ok();
        });

        // ---------------------------------------------------------------
        // История
        // ---------------------------------------------------------------
        api.MapGet("/history", async (AppDb db, int page = 1, int pageSize = 10) =>
        {
            (page, pageSize) = ClampPaging(page, pageSize);
            // History is every notification whose status is no longer Scheduled, including
            // cancelled ones.
            var q = db.Notifications.Include(n => n.Deliveries)
                .Where(n => n.Status != NotificationStatus.Scheduled);
            var totalCount = await q.CountAsync();

            // Paged exactly like /notifications, newest scheduled first, and shaped through the
            // same ToListItemAsync.
            var items = await q.OrderByDescending(n => n.ScheduledAt)
                .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
                
            var result = new List<object>();
            foreach (var n in items)
                result.Add(await ToListItemAsync(db, n));
            return Results.Ok(new { totalCount, page, pageSize, items = result });
        });

        // ---------------------------------------------------------------
        // Компьютеры
        // ---------------------------------------------------------------
        api.MapGet("/computers", async (AppDb db) =>
            Results.Ok(await db.Computers.Include(c => c.Groups)
                .OrderBy(c => c.MachineName)
                .Select(c => new
                {
                    id = c.Id,
                    machineName = c.MachineName,
                    userName = c.UserName,
                    ipAddress = c.IpAddress,
                    isOnline = c.IsOnline,
                    lastSeenAt = c.LastSeenAt,
                    groups = c.Groups.Select(g => new { id = g.Id, name = g.Name }),
                })
                .ToListAsync()));

        api.MapPut("/computers/{id:int}", async (int id, ComputerUpdateRequest req, AppDb db) =>
        {
            // Groups are loaded so that replacing the collection lets EF Core work out which
            // membership links to add and which to remove.
            var c = await db.Computers.Include(x => x.Groups).FirstOrDefaultAsync(x => x.Id == id);
            if (c == null) return Results.NotFound();
            // A null GroupIds clears all memberships; ids with no matching group are dropped by
            // the lookup without an error.
            var ids = req.GroupIds ?? new List<int>();
            c.Groups = await db.Groups.Where(g => ids.Contains(g.Id)).ToListAsync();
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        // сброс привязки: следующий запуск клиента выполнит регистрацию заново
        api.MapPost("/computers/{id:int}/reset", async (int id, AppDb db) =>
        {
            var c = await db.Computers.FindAsync(id);
            if (c == null) return Results.NotFound();
            // The empty secret is what makes the next client connection register again; IsOnline
            // is set to false in the database only, and any live connection is left alone.
            c.ClientSecret = "";
            c.IsOnline = false;
            db.Events.Add(new EventLog
            {
                Type = "system",
                Message = $"Сброшена привязка компьютера {c.MachineName} (повторная регистрация при след. подключении)",
            });
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        api.MapDelete("/computers/{id:int}", async (int id, AppDb db) =>
        {
            var c = await db.Computers.FindAsync(id);
            if (c == null) return Results.NotFound();
            // The computer row is removed directly; there is no event log entry, unlike the reset
            // route.
            db.Computers.Remove(c);
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        // ---------------------------------------------------------------
        // Группы
        // ---------------------------------------------------------------
        api.MapGet("/groups", async (AppDb db) => Results.Ok(
            await db.Groups.Include(g => g.Computers)
                .Select(g => new
                {
                    id = g.Id,
                    name = g.Name,
                    description = g.Description,
                    computerIds = g.Computers.Select(c => c.Id),
                    count = g.Computers.Count,
                })
                .ToListAsync()));

        api.MapPost("/groups", async (GroupRequest req, AppDb db) =>
        {
            // Name must be present because Trim is called on it directly; a null description
            // becomes an empty string through Clean.
            var g = new Group { Name = req.Name.Trim(), Description = Clean(req.Description) };
            // Members are the existing computers whose ids appear in ComputerIds; an absent list
            // gives a group with no computers.
            g.Computers = await db.Computers.Where(c => (req.ComputerIds ?? new()).Contains(c.Id)).ToListAsync();
            db.Groups.Add(g);
            await db.SaveChangesAsync();
            return Results.Ok(new { id = g.Id });
        });

        api.MapPut("/groups/{id:int}", async (int id, GroupRequest req, AppDb db) =>
        {
            // Computers are included so that the replaced collection below updates the join rows
            // rather than adding to them.
            var g = await db.Groups.Include(x => x.Computers).FirstOrDefaultAsync(x => x.Id == id);
            if (g == null) return Results.NotFound();
            g.Name = req.Name.Trim();
            g.Description = Clean(req.Description);
            // The whole membership is replaced, not merged; any computer left out of ComputerIds
            // is removed from the group.
            g.Computers = await db.Computers.Where(c => (req.ComputerIds ?? new()).Contains(c.Id)).ToListAsync();
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        api.MapDelete("/groups/{id:int}", async (int id, AppDb db) =>
        {
            var g = await db.Groups.FindAsync(id);
            if (g == null) return Results.NotFound();
            // Removes the group row; the member computers themselves are not deleted.
            db.Groups.Remove(g);
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        // ---------------------------------------------------------------
        // Шаблоны
        // ---------------------------------------------------------------
        api.MapGet("/templates", async (AppDb db) => Results.Ok(await db.Templates.ToListAsync()));

        api.MapPost("/templates", async (TemplateRequest req, AppDb db) =>
        {
            // Fields are copied as sent, with no checks beyond model binding.
            var t = new Template
            {
                Name = req.Name, Title = req.Title, Body = req.Body,
                DisplayMode = req.DisplayMode, Priority = req.Priority,
            };
            db.Templates.Add(t);
            await db.SaveChangesAsync();
            return Results.Ok(new { id = t.Id });
        });

        api.MapPut("/templates/{id:int}", async (int id, TemplateRequest req, AppDb db) =>
        {
            var t = await db.Templates.FindAsync(id);
            if (t == null) return Results.NotFound();
            // Every field is overwritten, so the caller must send the full template each time.
            t.Name = req.Name; t.Title = req.Title; t.Body = req.Body;
            t.DisplayMode = req.DisplayMode; t.Priority = req.Priority;
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        api.MapDelete("/templates/{id:int}", async (int id, AppDb db) =>
        {
            var t = await db.Templates.FindAsync(id);
            if (t == null) return Results.NotFound();
            db.Templates.Remove(t);
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        // ---------------------------------------------------------------
        // Журнал событий
        // ---------------------------------------------------------------
        api.MapGet("/events", async (AppDb db, string? type, int page = 1, int pageSize = 25) =>
        {
            (page, pageSize) = ClampPaging(page, pageSize, defaultSize: 25);
            var q = db.Events.AsQueryable();
            // The type filter is exact equality on the stored type string.
            if (!string.IsNullOrWhiteSpace(type)) q = q.Where(e => e.Type == type);
            var totalCount = await q.CountAsync();
            // Newest first by Id; the default page size here is 25 instead of 10.
            var items = await q.OrderByDescending(e => e.Id)
                .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
            return Results.Ok(new { totalCount, page, pageSize, items });
        });

        // ---------------------------------------------------------------
        // Настройки
        // ---------------------------------------------------------------
        api.MapGet("/settings", async (AppDb db) =>
        {
            // Missing setting rows are returned as empty strings.
            var orgName = (await db.Settings.FindAsync("orgName"))?.Value ?? "";
            var clientKey = (await db.Settings.FindAsync("clientKey"))?.Value ?? "";
            return Results.Ok(new { orgName, clientKey });
        });

        api.MapPut("/settings", async (SettingsRequest req, AppDb db, AdminTokenStore tokens) =>
        {
            // A null OrgName leaves the stored name unchanged, while an empty string clears it.
            if (req.OrgName != null)
                await UpsertSettingAsync(db, "orgName", req.OrgName);

            // A missing, empty or whitespace-only password leaves the current hash untouched.
            if (!string.IsNullOrWhiteSpace(req.AdminPassword))
            {
                // The new hash is saved before the tokens are revoked, so revocation happens only
                // once the new password is stored.
                await UpsertSettingAsync(db, "adminPasswordHash", PasswordHasher.Hash(req.AdminPassword));
                await db.SaveChangesAsync();
                // сменили пароль — выкидываем все сессии администраторов
                tokens.RevokeAll();
                // This early return has already committed any orgName change in the same
                // SaveChangesAsync above.
                return Results.Ok(new { passwordChanged = true });
            }

            await db.SaveChangesAsync();
            return Results.Ok(new { passwordChanged = false });
        });

        // ---------------------------------------------------------------
        // Брендирование
        // ---------------------------------------------------------------
        api.MapPut("/branding", async (BrandingRequest req, AppDb db) =>
        {
            // Both colors are checked before anything is written, so one bad color rejects the
            // whole request and nothing is saved.
            if (req.Accent != null && !Branding.IsValidColor(req.Accent))
                return Results.BadRequest(new { error = "Некорректный акцентный цвет (нужен hex, напр. #6366F1)" });
            if (req.Accent2 != null && !Branding.IsValidColor(req.Accent2))
                return Results.BadRequest(new { error = "Некорректный второй цвет" });

            // Each field is optional: null keeps the stored value, and any other value is trimmed
            // and stored.
            if (req.BrandName != null) await UpsertSettingAsync(db, "brand.name", req.BrandName.Trim());
            if (req.Accent != null) await UpsertSettingAsync(db, "brand.accent", req.Accent.Trim());
            if (req.Accent2 != null) await UpsertSettingAsync(db, "brand.accent2", req.Accent2.Trim());
            if (req.FooterText != null) await UpsertSettingAsync(db, "brand.footer", req.FooterText.Trim());
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        api.MapPost("/branding/logo", async (HttpRequest request, AppDb db, IWebHostEnvironment env) =>
        {
            // Requests that are not form posts are rejected before the body is read.
            if (!request.HasFormContentType) return Results.BadRequest(new { error = "Ожидается multipart/form-data" });
            var form = await request.ReadFormAsync();
            var file = form.Files.GetFile("file");
            // Any variant other than "light", including none, is treated as dark.
            var variant = form["variant"].FirstOrDefault() == "light" ? "light" : "dark";
            if (file == null || file.Length == 0) return Results.BadRequest(new { error = "Файл не передан" });
            // 3 * 1024 * 1024 = 3,145,728 bytes is the largest file accepted.
            if (file.Length > 3 * 1024 * 1024) return Results.BadRequest(new { error = "Файл больше 3 МБ" });

            // Only the extension of the uploaded file name is checked, compared in lower case.
            var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
            if (ext is not (".png" or ".jpg" or ".jpeg" or ".svg" or ".webp"))
                return Results.BadRequest(new { error = "Допустимы PNG, JPG, SVG, WEBP" });

            // Files go to assets/brand under the web root, or under "wwwroot" when none is set,
            // and the folder is created if it is missing.
            var dir = Path.Combine(env.WebRootPath ?? "wwwroot", "assets", "brand");
            Directory.CreateDirectory(dir);
            // The name depends only on the variant and the extension, so a new upload of the same
            // type overwrites the old file, while a different extension leaves the earlier file on
            // disk.
            var name = $"logo-{variant}{ext}";
            await using (var fs = File.Create(Path.Combine(dir, name)))
                await file.CopyToAsync(fs);

            // The Ticks query value changes on each upload, so browsers fetch the new image even
            // though the path stays the same.
            var url = $"/assets/brand/{name}?v={DateTime.Now.Ticks}";
            await UpsertSettingAsync(db, variant == "light" ? "brand.logoLight" : "brand.logoDark", url);
            await db.SaveChangesAsync();
            return Results.Ok(new { url });
        });

        api.MapPost("/branding/reset", async (AppDb db) =>
        {
            // Every brand.* row is removed, including the stored logo URLs; uploaded files stay on
            // disk.
            var rows = await db.Settings.Where(s => s.Key.StartsWith("brand.")).ToListAsync();
            db.Settings.RemoveRange(rows);
            await db.SaveChangesAsync();
            return Results.Ok();
        });
    }

    // ------------------------------------------------------------------

    /// <summary>Ищет установщик клиента на диске (для отдачи с сервера).</summary>
    private static string? FindAgentSetup(IWebHostEnvironment env, IConfiguration config)
    {
        // The configured Agent:SetupPath is tried first, then download/Signal-Setup.exe under the
        // web root; the first existing path wins, or null when neither exists. The on-disk name
        // differs from the name sent to the browser.
        var candidates = new List<string>();
        var configured = config["Agent:SetupPath"];
        if (!string.IsNullOrWhiteSpace(configured)) candidates.Add(configured);
        candidates.Add(Path.Combine(env.WebRootPath ?? "wwwroot", "download", "Signal-Setup.exe"));
        return candidates.FirstOrDefault(File.Exists);
    }

    private static string? FindClientExe(IWebHostEnvironment env, IConfiguration config)
    {
        // Same search as FindAgentSetup with a third fallback: Agent:ExePath, then
        // download/SignalClient.exe under the web root, then an agent folder next to the
        // application binaries.
        var candidates = new List<string>();
        var configured = config["Agent:ExePath"];
        if (!string.IsNullOrWhiteSpace(configured)) candidates.Add(configured);
        candidates.Add(Path.Combine(env.WebRootPath ?? "wwwroot", "download", "SignalClient.exe"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "agent", "SignalClient.exe"));
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Приводит page/pageSize к безопасным границам (pageSize: 1..200, по умолчанию 10).</summary>
    private static (int page, int pageSize) ClampPaging(int page, int pageSize, int defaultSize = 10)
    {
        // A page of zero or less becomes 1; a pageSize of zero or less becomes the default, and
        // anything above 200 is capped, e.g. (0, 500) gives (1, 200). A page past the end is kept
        // and gives an empty items list.
        page = page < 1 ? 1 : page;
        if (pageSize < 1) pageSize = defaultSize;
        if (pageSize > 200) pageSize = 200;
        return (page, pageSize);
    }

    /// <summary>
    /// Treats null as empty and trims surrounding whitespace.
    /// </summary>
    private static string Clean(string? value) => (value ?? "").Trim();

    private static async Task UpsertSettingAsync(AppDb db, string key, string value)
    {
        // Only stages the change, so callers must call SaveChangesAsync. FindAsync also sees rows
        // added earlier in the same context, so two upserts of one key in one request update that
        // row instead of adding a duplicate.
        var s = await db.Settings.FindAsync(key);
        if (s == null) db.Settings.Add(new Setting { Key = key, Value = value });
        else s.Value = value;
    }

    private static async Task<object> ToListItemAsync(AppDb db, Notification n)
    {
        // A stored JSON "null" deserializes to null and is treated as an empty list.
        var ids = JsonSerializer.Deserialize<List<int>>(n.TargetIds) ?? new List<int>();
        // The recipient text depends on the target type. All shows the current computer total,
        // Groups shows each matched group name with its member count in database order, and
        // Computers shows only how many ids were chosen. For example, groups Sales with 4 members
        // and HQ with 10 give "Sales (4), HQ (10)".
        string recipients = n.TargetType switch
        {
            TargetType.All => $"Все компьютеры ({await db.Computers.CountAsync()})",
            TargetType.Groups => string.Join(", ", await db.Groups.Where(g => ids.Contains(g.Id))
                .Select(g => g.Name + " (" + g.Computers.Count + ")").ToListAsync()),
            TargetType.Computers => $"Выбранные компьютеры ({ids.Count})",
            _ => ""
        };
        // total counts deliveries past Pending, confirmed counts Acknowledged ones and targeted
        // counts all of them; with 5 deliveries, 1 pending and 2 acknowledged, the item shows
        // total 4, confirmed 2 and targeted 5. seriesCount costs one extra query per item in a
        // series.
        return new
        {
            id = n.Id, title = n.Title, body = n.Body, scheduledAt = n.ScheduledAt,
            displayMode = n.DisplayMode, priority = n.Priority, targetType = n.TargetType, status = n.Status,
            createdAt = n.CreatedAt, recurrence = n.Recurrence, seriesId = n.SeriesId,
            daysOfWeek = n.DaysOfWeekMask is int mask && DaysOfWeekMask.IsValid(mask) ? DaysOfWeekMask.ToIsoDays(mask) : null,
            seriesCount = n.SeriesId == null ? 1 : await db.Notifications.CountAsync(x => x.SeriesId == n.SeriesId),
            recipients,
            total = n.Deliveries.Count(d => d.Status != DeliveryStatus.Pending),
            confirmed = n.Deliveries.Count(d => d.Status == DeliveryStatus.Acknowledged),
            targeted = n.Deliveries.Count
        };
    }

    public record LoginRequest(string Password);
    /// <summary>
    /// Shared body for creating and updating notifications; the optional schedule lists and
    /// DaysOfWeek are read by NotificationWriteService.
    /// </summary>
    public record NotificationRequest(string Title, string Body, DateTime ScheduledAt,
        DisplayMode DisplayMode, Priority Priority, TargetType TargetType, List<int> TargetIds,
        Recurrence Recurrence = Recurrence.None,
        List<string>? ScheduledTimes = null,
        List<string>? ScheduledDates = null,
        List<int>? DaysOfWeek = null);
    public record GroupRequest(string Name, string? Description, List<int>? ComputerIds);
    public record TemplateRequest(string Name, string Title, string Body, DisplayMode DisplayMode, Priority Priority);
    /// <summary>
    /// GroupIds replaces the computer's whole membership; null is treated as an empty list.
    /// </summary>
    public record ComputerUpdateRequest(List<int> GroupIds);
    public record SettingsRequest(string? AdminPassword, string? OrgName);
    /// <summary>
    /// Every field is nullable so that PUT /ldap can fill in its defaults.
    /// </summary>
    public record LdapConfigRequest(string? Host, int? Port, bool? UseSsl, string? BaseDn, string? BindDn, string? BindPassword);
    public record LicenseRequest(string? Key);
    public record BrandingRequest(string? BrandName, string? Accent, string? Accent2, string? FooterText);
}
