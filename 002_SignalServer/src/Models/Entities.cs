/*
 * Defines the database entity classes. A Delivery links one Notification to one Computer and
 * tracks its status, Computers and Groups form a many-to-many relation, and EventLog and Setting
 * are simple rows.
 */
namespace Signal.Server.Models;

public class Notification
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime ScheduledAt { get; set; }          // локальное время сервера
    public DisplayMode DisplayMode { get; set; }
    public Priority Priority { get; set; } = Priority.Normal;
    public TargetType TargetType { get; set; }
    /// <summary>
    /// Stored as a JSON text column that defaults to an empty array; it is read together with
    /// TargetType.
    /// </summary>
    public string TargetIds { get; set; } = "[]";      // JSON-массив Id
    public NotificationStatus Status { get; set; }
    public Recurrence Recurrence { get; set; }          // None = разовое
    public bool NextSpawned { get; set; }               // для серий: уже создан следующий запуск
    public string? SeriesId { get; set; }               // общий у всех запусков серии
    public int? DaysOfWeekMask { get; set; }            // маска дней недели
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public List<Delivery> Deliveries { get; set; } = new();
}

public class Computer
{
    public int Id { get; set; }
    public string MachineName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public DateTime? LastSeenAt { get; set; }
    public bool IsOnline { get; set; }
    /// <summary>Секрет этого ПК: выдаётся при регистрации, проверяется на переподключениях.
    /// Тот, кто назовётся чужим именем, без секрета не сможет присвоить себе ПК.</summary>
    public string ClientSecret { get; set; } = "";
    public List<Group> Groups { get; set; } = new();    // навигация (многие-ко-многим с Group), не JSON
}

public class Group
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<Computer> Computers { get; set; } = new();
}

public class Delivery
{
    public int Id { get; set; }
    public int NotificationId { get; set; }
    /// <summary>
    /// The null-forgiving default means this stays null unless the query includes it, which is why
    /// the hub calls Include before reading Title.
    /// </summary>
    public Notification Notification { get; set; } = null!;
    public int ComputerId { get; set; }
    public Computer Computer { get; set; } = null!;
    /// <summary>
    /// The hub moves this from Pending to Delivered to Acknowledged and never moves it backwards.
    /// </summary>
    public DeliveryStatus Status { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime? AcknowledgedAt { get; set; }
}

public class Template
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public DisplayMode DisplayMode { get; set; }
    public Priority Priority { get; set; } = Priority.Normal;
}

public class EventLog
{
    public long Id { get; set; }
    /// <summary>
    /// Defaults to the server's local time when the object is constructed, not when it is saved.
    /// </summary>
    public DateTime At { get; set; } = DateTime.Now;
    public string Type { get; set; } = "system";
    public string Message { get; set; } = "";
}

public class Setting
{
    /// <summary>
    /// Serves as the lookup key, since the bootstrap code finds settings with FindAsync by this
    /// string.
    /// </summary>
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
