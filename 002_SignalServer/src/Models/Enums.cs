/*
 * Declares the enumerations shared by the server's models. Every one carries
 * JsonStringEnumConverter, so JSON reads and writes them by member name, not by number. Renaming a
 * member therefore changes what JSON clients send and receive.
 */
using System.Text.Json.Serialization;

namespace Signal.Server.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Recurrence
{
    None,
    Daily,
    Weekdays,
    Weekly,
    Monthly,
    CustomDays
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TargetType
{
    All,
    Groups,
    Computers
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Priority
{
    Low,
    Normal,
    High,
    Critical
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DeliveryStatus
{
    Pending,
    Delivered,
    Acknowledged
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NotificationStatus
{
    Scheduled,
    Sending,
    Delivered,
    Completed,
    Cancelled
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DisplayMode
{
    Fullscreen,
    Modal
}
