/*
 * Computes an effective current date that never moves backwards. It takes the latest of the system
 * date, the dates stored in .clock files under two application-data folders, and a registry value,
 * then writes that result back to all of them. Every read and write swallows its own failure, so
 * an unreadable file or a denied registry key only drops that source. Each call to EffectiveToday
 * both reads and updates the stored state, so every call moves it forward.
 */
namespace Signal.Server.Services;

using Microsoft.Win32;

/// <summary>Защита триала от перевода часов: «эффективная сегодняшняя дата» — максимум из
/// текущей даты, даты, сохранённой на диске, и резервной копии в реестре HKLM. Назад
/// переведёте часы — не поможет. Без прав на запись в HKLM сработает только диск.</summary>
public static class ClockGuard
{
    /// <summary>
    /// Yields the .clock path under the machine-wide and per-user app-data folders, and skips a
    /// folder whose path lookup throws.
    /// </summary>
    private static IEnumerable<string> Paths()
    {
        foreach (var root in new[] { Environment.SpecialFolder.CommonApplicationData,
                                     Environment.SpecialFolder.LocalApplicationData })
        {
            string? p = null;
            try
            {
                p = Path.Combine(Environment.GetFolderPath(root), "Signal", ".clock");
            }
            catch
            {
            }

            if (p is not null)
            {
                yield return p;
            }
        }
    }

    public static DateOnly EffectiveToday()
    {
        var now = DateOnly.FromDateTime(DateTime.Now);
        var eff = now;
        foreach (var p in Paths())
        {
            try
            {
                // A file with unparsable content is ignored rather than failing. A stored date
                // raises eff only when it is later; for example, a file three days ahead of the
                // system date makes the result three days ahead.
                if (File.Exists(p) && DateOnly.TryParse(File.ReadAllText(p).Trim(), out var d) && d > eff)
                {
                    eff = d;
                }
            }
            catch
            {
            }
        }
        if (ReadRegistry() is { } r && r > eff)
        {
            eff = r;
        }
        // A fixed yyyy-MM-dd form keeps the written value independent of the current culture's
        // date format.
        var iso = eff.ToString("yyyy-MM-dd");
        foreach (var p in Paths())
        {
            try
            {
                // The Signal folder is created first because WriteAllText fails when the directory
                // does not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                File.WriteAllText(p, iso);
            }
            catch
            {
            }
        }
        WriteRegistry(iso);
        return eff;
    }

    private static DateOnly? ReadRegistry()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Signal");
            // A missing key, a missing LastSeen value or an unparsable string gives null, so the
            // registry then adds nothing to the maximum.
            return k?.GetValue("LastSeen") is string s && DateOnly.TryParse(s, out var d) ? d : null;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteRegistry(string iso)
    {
        try
        {
            using var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Signal");
            k?.SetValue("LastSeen", iso);
        }
        catch
        {
        }
    }
}
