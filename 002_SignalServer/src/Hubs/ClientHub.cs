/*
 * Keeps an in-memory, process-wide map between SignalR connections and registered computers, and
 * exposes hub methods that client machines call over those connections. Register checks the
 * installation key and the per-computer secret, then creates, binds or updates the Computer row.
 * Only after that does it add the connection to ConnectionRegistry and push every unacknowledged
 * delivery to the caller. Acknowledge and ConfirmDelivered use the registry to find the caller's
 * computer, so a connection that has not registered cannot change any delivery.
 * OnDisconnectedAsync removes the connection and marks the computer offline only when its last
 * connection closes.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Signal.Server.Data;
using Signal.Server.Models;
using Signal.Server.Services;

namespace Signal.Server.Hubs;

/// Пул соединений: ConnectionId → ComputerId. Один ПК может быть подключён
/// параллельно из нескольких процессов.
public static class ConnectionRegistry
{
    /// <summary>
    /// Reverse lookup from each connection to its computer id; adding the same connection id again
    /// overwrites the previous computer id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> ByConnection = new();
    /// <summary>
    /// Per-computer set of connection ids; the byte values are ignored and the inner dictionary
    /// serves only as a concurrent set.
    /// </summary>
    private static readonly ConcurrentDictionary<int, ConcurrentDictionary<string, byte>> ByComputer = new();
    // Добавление и удаление — под одной блокировкой: иначе соединение может попасть в набор ПК, который как раз удаляют.
    private static readonly object Gate = new();

    /// <summary>
    /// Returns the live dictionary itself rather than a snapshot, so readers see additions and
    /// removals as they happen.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Connections => ByConnection;

    public static void Add(string connectionId, int computerId)
    {
        lock (Gate)
        {
            ByConnection[connectionId] = computerId;
            // GetOrAdd creates the computer's set on its first connection; later connections of
            // the same computer join that set.
            ByComputer.GetOrAdd(computerId, _ => new()).TryAdd(connectionId, 0);
        }
    }

    /// <summary>
    /// Returns false for an unknown connection, such as one whose Register call failed. Example:
    /// computer 5 has connections A and B. Removing A returns true with wasLast false; removing B
    /// returns true with wasLast true and drops the entry for 5.
    /// </summary>
    public static bool Remove(string connectionId, out int computerId, out bool wasLast)
    {
        lock (Gate)
        {
            wasLast = false;
            if (!ByConnection.TryRemove(connectionId, out computerId)) return false;
            if (ByComputer.TryGetValue(computerId, out var set))
            {
                set.TryRemove(connectionId, out _);
                if (set.IsEmpty) { ByComputer.TryRemove(computerId, out _); wasLast = true; }
            }
            else wasLast = true;
            return true;
        }
    }

    /// <summary>
    /// Null means this connection never completed Register.
    /// </summary>
    public static int? ComputerOf(string connectionId)
        => ByConnection.TryGetValue(connectionId, out var id) ? id : null;

    /// <summary>
    /// Reads without taking Gate; ToList copies the keys, so later registry changes do not affect
    /// the returned list.
    /// </summary>
    public static IReadOnlyList<string> FindConnections(int computerId)
        => ByComputer.TryGetValue(computerId, out var set) ? set.Keys.ToList() : Array.Empty<string>();

    /// <summary>
    /// Returns one of the computer's connections in unspecified order, or null when it has none.
    /// </summary>
    public static string? FindConnection(int computerId) => FindConnections(computerId).FirstOrDefault();
}

/// <summary>
/// SignalR creates a hub instance per call, so state that must outlive a call is kept in
/// ConnectionRegistry and the database.
/// </summary>
public class ClientHub : Hub
{
    private readonly AppDb _db;
    private readonly ILogger<ClientHub> _log;

    public ClientHub(AppDb db, ILogger<ClientHub> log) { _db = db; _log = log; }

    /// <summary>Регистрация ПК по имени машины + ключу установки + секрету ПК.</summary>
    public async Task<string> Register(string machineName, string userName, string clientKey, string machineSecret)
    {
        // Null becomes empty and surrounding spaces are trimmed, so a whitespace-only name is
        // rejected by the next check.
        machineName = (machineName ?? "").Trim();
        if (string.IsNullOrEmpty(machineName))
            throw new HubException("Не указано имя компьютера");

        // If the clientKey setting is missing, GetClientKeyAsync returns an empty string and
        // FixedEquals returns false, so every registration is rejected.
        var correctKey = await SecurityBootstrap.GetClientKeyAsync(_db);
        if (!FixedEquals(clientKey, correctKey))
        {
            _log.LogWarning("Отклонена регистрация {Machine}: неверный ключ установки", machineName);
            Context.Abort();       // обрываем соединение сразу, без регистрации
            throw new HubException("Неверный ключ установки клиента");
        }

        var provided = (machineSecret ?? "").Trim();
        var computer = await _db.Computers.FirstOrDefaultAsync(c => c.MachineName == machineName);
        // Empty string when there is no HTTP context or remote address.
        var ip = Context.GetHttpContext()?.Connection.RemoteIpAddress?.ToString() ?? "";

        // Three cases follow: a known computer with a secret must present the same secret, an
        // unknown name creates a new row, and a known row without a secret adopts one.
        if (computer is not null && !string.IsNullOrEmpty(computer.ClientSecret))
        {
            // Этот ПК уже известен серверу — требуем тот же секрет, иначе это подмена.
            if (!FixedEquals(provided, computer.ClientSecret))
            {
                _log.LogWarning("Отклонена регистрация {Machine}: неверный секрет ПК (возможна подмена)", machineName);
                // The event is saved before aborting, so the rejected attempt stays in the log
                // even though the method then throws.
                _db.Events.Add(new EventLog { Type = "system", Message = $"Отклонена попытка подключения под именем {machineName} с неверным секретом" });
                await _db.SaveChangesAsync();
                Context.Abort();
                throw new HubException("Неверный секрет компьютера. Обратитесь к администратору для сброса привязки.");
            }
        }
        else if (computer is null)
        {
            // Adopts the secret the client sent if it sent one, otherwise generates one; either
            // way it is returned at the end so the client can present it next time.
            computer = new Computer
            {
                MachineName = machineName,
                ClientSecret = string.IsNullOrEmpty(provided) ? NewSecret() : provided
            };
            _db.Computers.Add(computer);
            _db.Events.Add(new EventLog { Type = "connected", Message = $"Новый компьютер {machineName} зарегистрирован" });
        }
        else
        {
            // Запись есть, но без секрета — привязываем.
            computer.ClientSecret = string.IsNullOrEmpty(provided) ? NewSecret() : provided;
            _db.Events.Add(new EventLog { Type = "connected", Message = $"Компьютер {machineName} повторно привязан" });
        }

        // Runs for new and existing computers alike and refreshes the name, address and online
        // state on every successful registration.
        computer.UserName = userName ?? "";
        computer.IpAddress = ip;
        computer.IsOnline = true;
        computer.LastSeenAt = DateTime.Now;
        // This single save persists the new row and its event and assigns computer.Id, which the
        // registry entry below needs.
        await _db.SaveChangesAsync();

        // Регистрируем соединение только после успешной проверки.
        ConnectionRegistry.Add(Context.ConnectionId, computer.Id);

        _log.LogInformation("Клиент {Machine} ({User}) зарегистрирован, id={Id}", machineName, userName, computer.Id);

        var brand = await Branding.LoadAsync(_db);
        // Selects deliveries in any status except Acknowledged whose notification is not
        // cancelled, so already delivered but unacknowledged items are sent again after a
        // reconnect.
        var pending = await _db.Deliveries
            .Include(d => d.Notification)
            .Where(d => d.ComputerId == computer.Id &&
                        d.Status != DeliveryStatus.Acknowledged &&
                        d.Notification.Status != NotificationStatus.Cancelled)
            .ToListAsync();
        // Sends one at a time, and only to the calling connection.
        foreach (var d in pending)
            await PushAsync(Clients.Caller, d, d.Notification, brand);

        // For a known computer this is the stored secret; for a new or rebound one it is the
        // secret set above.
        return computer.ClientSecret;
    }

    /// <summary>Подтверждение ознакомления пользователем (только ПК вызывающего соединения).</summary>
    public async Task Acknowledge(int deliveryId)
    {
        // Null when this connection never registered; the check below then rejects the call.
        var callerComputerId = CallerComputerId();
        var delivery = await _db.Deliveries
            .Include(d => d.Notification)
            .Include(d => d.Computer)
            .FirstOrDefaultAsync(d => d.Id == deliveryId);

        // The same error covers a missing delivery and another computer's delivery, so the caller
        // cannot tell them apart.
        if (delivery is null || callerComputerId is null || delivery.ComputerId != callerComputerId)
            throw new HubException("Доставка не найдена или не принадлежит этому компьютеру");
        // Repeating the call on an acknowledged delivery adds no event and triggers no recompute.
        if (delivery.Status == DeliveryStatus.Acknowledged) return;

        delivery.Status = DeliveryStatus.Acknowledged;
        delivery.AcknowledgedAt = DateTime.Now;
        // Fills DeliveredAt if ConfirmDelivered never arrived, so an acknowledged delivery always
        // has both timestamps.
        delivery.DeliveredAt ??= DateTime.Now;
        _db.Events.Add(new EventLog { Type = "acknowledged", Message = $"{delivery.Computer.MachineName}: подтверждено ознакомление с «{delivery.Notification.Title}»" });
        await _db.SaveChangesAsync();
        // Runs after the save, with the same context and the notification id.
        await NotificationStateUpdater.RecomputeAsync(_db, delivery.NotificationId);
    }

    /// <summary>Служебное подтверждение получения уведомления (только ПК вызывающего соединения).</summary>
    public async Task ConfirmDelivered(int deliveryId)
    {
        var callerComputerId = CallerComputerId();
        var delivery = await _db.Deliveries.Include(d => d.Notification).FirstOrDefaultAsync(d => d.Id == deliveryId);
        // Unlike Acknowledge, a foreign or missing delivery is ignored silently instead of
        // throwing.
        if (delivery is null || callerComputerId is null || delivery.ComputerId != callerComputerId) return;
        // Only Pending moves to Delivered, so a late confirmation cannot turn an acknowledged
        // delivery back into Delivered.
        if (delivery.Status != DeliveryStatus.Pending) return;
        delivery.Status = DeliveryStatus.Delivered;
        delivery.DeliveredAt = DateTime.Now;
        await _db.SaveChangesAsync();
        await NotificationStateUpdater.RecomputeAsync(_db, delivery.NotificationId);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // While another connection of the same computer stays open, the computer remains online
        // and no event is written.
        if (ConnectionRegistry.Remove(Context.ConnectionId, out var computerId, out var wasLast) && wasLast)
        {
            // The row may be gone by now; in that case only the connection is dropped.
            var computer = await _db.Computers.FindAsync(computerId);
            if (computer is not null)
            {
                computer.IsOnline = false;
                computer.LastSeenAt = DateTime.Now;
                _db.Events.Add(new EventLog { Type = "disconnected", Message = $"Компьютер {computer.MachineName} отключился" });
                await _db.SaveChangesAsync();
            }
        }
        await base.OnDisconnectedAsync(exception);
    }

    private int? CallerComputerId() => ConnectionRegistry.ComputerOf(Context.ConnectionId);

    /// <summary>
    /// 24 random bytes give a 48-character uppercase hex string.
    /// </summary>
    private static string NewSecret() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// Compares UTF-8 bytes in constant time. Null or empty on either side gives false, so an empty
    /// secret or key never matches. Example: "ab" against "abc" fails on length before any byte
    /// comparison.
    /// </summary>
    private static bool FixedEquals(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        var ab = System.Text.Encoding.UTF8.GetBytes(a);
        var bb = System.Text.Encoding.UTF8.GetBytes(b);
        return ab.Length == bb.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(ab, bb);
    }

    /// <summary>
    /// Public and static so code outside the hub can push to any client proxy. ScheduledAt is
    /// tagged as local time because it is stored as server local time, and orgName falls back to
    /// BrandName when OrgName is blank.
    /// </summary>
    public static Task PushAsync(IClientProxy client, Delivery delivery, Notification n, BrandingDto brand)
        => client.SendAsync("ShowNotification", new
        {
            deliveryId = delivery.Id,
            notificationId = n.Id,
            title = n.Title,
            body = n.Body,
            displayMode = n.DisplayMode.ToString(),
            priority = n.Priority.ToString(),
            scheduledAt = DateTime.SpecifyKind(n.ScheduledAt, DateTimeKind.Local),
            orgName = string.IsNullOrWhiteSpace(brand.OrgName) ? brand.BrandName : brand.OrgName,
            brandName = brand.BrandName,
            accent = brand.Accent,
            accent2 = brand.Accent2,
            logoDark = brand.LogoDark
        });
}
