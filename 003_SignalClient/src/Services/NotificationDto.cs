using System;
using System.Text.Json.Serialization;

namespace Signal.Client.Services;

/// <summary>Уведомление от сервера (ShowNotification в ClientHub.PushAsync).</summary>
public class NotificationDto
{
    public int DeliveryId { get; set; }
    public int NotificationId { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? DisplayMode { get; set; }
    public string? Priority { get; set; }
    public DateTime ScheduledAt { get; set; }
    public string? OrgName { get; set; }
    public string? BrandName { get; set; }
    public string? Accent { get; set; }
    public string? Accent2 { get; set; }

    [JsonPropertyName("logoDark")]
    public string? LogoUrl { get; set; }
}
