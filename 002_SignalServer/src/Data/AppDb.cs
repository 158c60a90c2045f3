/*
 * Maps the server's entities to tables with Entity Framework Core and sets keys, indexes,
 * relationships and delete rules in OnModelCreating; DesignTimeDbFactory builds a SQLite-backed
 * context so design-time tooling can create one without the running app.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Signal.Server.Models;

namespace Signal.Server.Data;

public class AppDb : DbContext
{
    public AppDb(DbContextOptions<AppDb> options) : base(options) { }
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<Computer> Computers => Set<Computer>();
    public DbSet<Group> Groups => Set<Group>();
    public DbSet<Delivery> Deliveries => Set<Delivery>();
    public DbSet<Template> Templates => Set<Template>();
    public DbSet<EventLog> Events => Set<EventLog>();
    public DbSet<Setting> Settings => Set<Setting>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Setting has no conventional Id, so its string Key is declared the primary key.
        b.Entity<Setting>().HasKey(s => s.Key);
        b.Entity<Notification>().HasIndex(n => n.SeriesId);
        b.Entity<Computer>().HasIndex(c => c.MachineName).IsUnique();
        // Allows at most one delivery per notification and computer pair; inserting a duplicate
        // pair fails at SaveChanges.
        b.Entity<Delivery>().HasIndex(d => new { d.NotificationId, d.ComputerId }).IsUnique();
        b.Entity<Delivery>().HasOne(d => d.Notification).WithMany(n => n.Deliveries).HasForeignKey(d => d.NotificationId).OnDelete(DeleteBehavior.Cascade);
        // Computer has no navigation back to its deliveries, and deleting a computer also deletes
        // them.
        b.Entity<Delivery>().HasOne(d => d.Computer).WithMany().HasForeignKey(d => d.ComputerId).OnDelete(DeleteBehavior.Cascade);

        // Many-to-many Computers <-> Groups. EF infers the join table.
        b.Entity<Computer>().HasMany(c => c.Groups).WithMany(g => g.Computers);
    }
}

// Used by `dotnet ef` design-time tooling.
public class DesignTimeDbFactory : IDesignTimeDbContextFactory<AppDb>
{
    public AppDb CreateDbContext(string[] args)
    {
        var builder = new DbContextOptionsBuilder<AppDb>().UseSqlite("Data Source=signal-design.db");
        return new AppDb(builder.Options);
    }
}
