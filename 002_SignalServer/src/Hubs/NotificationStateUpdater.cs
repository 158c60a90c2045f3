/*
 * Derives a notification's status from its deliveries and saves it; a missing id or a Cancelled or
 * Completed notification is left untouched, so those two states are final.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Signal.Server.Data;
using Signal.Server.Models;

namespace Signal.Server.Hubs;


public static class NotificationStateUpdater
{
    public static async Task RecomputeAsync(AppDb db, int notificationId)
    {
        var n = await db.Notifications
            .Include(x => x.Deliveries)
            .FirstOrDefaultAsync(x => x.Id == notificationId);

        if (n == null || n.Status is NotificationStatus.Cancelled or NotificationStatus.Completed)
            return;

        // With no deliveries the first test fails and All on an empty list is true, giving
        // Delivered; any Pending delivery gives Sending.
        if (n.Deliveries.Count > 0 && n.Deliveries.All(d => d.Status == DeliveryStatus.Acknowledged))
            n.Status = NotificationStatus.Completed;
        else if (n.Deliveries.All(d => d.Status != DeliveryStatus.Pending))
            n.Status = NotificationStatus.Delivered;
        else
            n.Status = NotificationStatus.Sending;

        await db.SaveChangesAsync();
    }
}
