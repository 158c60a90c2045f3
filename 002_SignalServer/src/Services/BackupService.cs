using Microsoft.Data.Sqlite;

namespace Signal.Server.Services;

public record BackupInfo(string FileName, long Size, DateTime CreatedAt);

/// <summary>Резервные копии базы: папка backups рядом с файлом БД. Отдаются только её файлы.</summary>
public class BackupService
{
    private readonly string _dbPath;
    private readonly string _dir;

    public BackupService(string dbPath)
    {
        _dbPath = Path.GetFullPath(dbPath);
        _dir = Path.Combine(Path.GetDirectoryName(_dbPath)!, "backups");
    }

    public List<BackupInfo> ListBackups()
    {
        if (!Directory.Exists(_dir)) return new();
        return new DirectoryInfo(_dir).GetFiles("*.db")
            .Select(f => new BackupInfo(f.Name, f.Length, f.LastWriteTime))
            .OrderByDescending(b => b.CreatedAt).ThenByDescending(b => b.FileName)
            .ToList();
    }

    /// <summary>Согласованная копия живой БД через SQLite Online Backup.</summary>
    public BackupInfo CreateBackup(string reason)
    {
        Directory.CreateDirectory(_dir);
        var name = $"signal-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{reason}.db";
        var path = Path.Combine(_dir, name);
        using (var source = new SqliteConnection($"Data Source={_dbPath}"))
        using (var target = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            source.Open();
            target.Open();
            source.BackupDatabase(target);
        }
        var f = new FileInfo(path);
        return new BackupInfo(f.Name, f.Length, f.LastWriteTime);
    }

    /// <summary>Полный путь копии или null, если такого имени нет среди копий.</summary>
    public string? BackupPath(string name)
    {
        var match = ListBackups().FirstOrDefault(b => b.FileName == name);
        return match == null ? null : Path.Combine(_dir, match.FileName);
    }
}
