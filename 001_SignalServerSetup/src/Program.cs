/*
 * Installs or removes a Windows service from a zip resource embedded in this executable, running
 * the system netsh and sc.exe tools as child processes. Main uninstalls when any argument contains
 * "uninstall" in any letter case, and installs otherwise. Any exception ends in an error box and
 * exit code 1. Install first stops and deletes any existing service so its files are free. It then
 * unpacks the archive, replaces the two firewall rules, and creates, configures and starts the
 * service. Every tool call goes through Run, and only the calls wrapped in Check stop the install
 * on a nonzero exit code.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Signal.ServerSetup;

internal static class Program
{
    private const string ServiceName = "SignalServer";
    private const string DisplayName = "Signal Server";
    private const int Port = 5080;
    private const int DiscoveryPort = 41888;

    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        var installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), DisplayName);
        // Substring match, so "uninstall", "/Uninstall" and "--uninstall" all select removal.
        var uninstall = args.Any(a => a.IndexOf("uninstall", StringComparison.OrdinalIgnoreCase) >= 0);
        try
        {
            if (uninstall) { Uninstall(installDir); return 0; }
            Install(installDir);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка: " + ex.Message, DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Install(string installDir)
    {
        // Runs before extraction because a running service keeps its files locked, and files could
        // not be overwritten.
        StopAndDeleteService();
        Directory.CreateDirectory(installDir);
        ExtractServer(installDir);

        var exe = Path.Combine(installDir, "Signal.Server.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException("После распаковки не найден Signal.Server.exe");

        // Each rule is deleted unchecked before it is added, so a reinstall does not pile up
        // duplicate rules. Deleting a rule that does not exist just returns a nonzero code, which
        // is ignored here.
        Netsh("advfirewall", "firewall", "delete", "rule", $"name=Signal {Port}");
        Check(Netsh("advfirewall", "firewall", "add", "rule", $"name=Signal {Port}", "dir=in", "action=allow", "protocol=TCP", $"localport={Port}"), "Правило брандмауэра");
        Netsh("advfirewall", "firewall", "delete", "rule", $"name=Signal discovery {DiscoveryPort}");
        Check(Netsh("advfirewall", "firewall", "add", "rule", $"name=Signal discovery {DiscoveryPort}", "dir=in", "action=allow", "protocol=UDP", $"localport={DiscoveryPort}"), "Правило брандмауэра");

        // sc.exe takes each option name ending in "=" and its value as separate arguments. binPath
        // is wrapped in quotes because the install path contains spaces. Quote then escapes those
        // quotes, so sc.exe receives them literally.
        Check(Sc("create", ServiceName, "binPath=", $"\"{exe}\"", "start=", "auto", "obj=", "LocalSystem", "DisplayName=", DisplayName), "Создание службы");
        Check(Sc("description", ServiceName, "Signal - сервер централизованных уведомлений"), "Описание службы");
        // Resets the failure counter after 60 seconds and restarts the service 5000 ms after each
        // of the first three failures.
        Check(Sc("failure", ServiceName, "reset=", "60", "actions=", "restart/5000/restart/5000/restart/5000"), "Перезапуск службы при сбое");
        Check(Sc("start", ServiceName), "Запуск службы");

        // Splitting at '+' drops build metadata, e.g. "1.2.0+abc" shows as "1.2.0".
        MessageBox.Show(
            $"Signal Server {Application.ProductVersion.Split('+')[0]} установлен и запущен как служба Windows.\n\n" +
            $"Панель управления:  http://localhost:{Port}\n" +
            $"Для клиентов в сети:  http://<IP-этого-компьютера>:{Port}\n" +
            $"Пароль по умолчанию:  admin  (смените в Настройках).",
            "Signal Server — готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void Uninstall(string installDir)
    {
        StopAndDeleteService();
        Netsh("advfirewall", "firewall", "delete", "rule", $"name=Signal {Port}");
        Netsh("advfirewall", "firewall", "delete", "rule", $"name=Signal discovery {DiscoveryPort}");
        // Removal errors are swallowed, so uninstall still reports success with files left behind.
        try { if (Directory.Exists(installDir)) Directory.Delete(installDir, true); } catch { }
        MessageBox.Show("Signal Server удалён.", DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void StopAndDeleteService()
    {
        Sc("stop", ServiceName);
        // файлы сервера заняты, пока служба не остановилась: ждём остановки (службы может и не быть)
        try { using var sc = new ServiceController(ServiceName); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); } catch { }
        // Errors from the wait above, such as a missing service or the 30-second timeout, are
        // ignored, so these fixed pauses run in every case.
        Thread.Sleep(2000);
        Sc("delete", ServiceName);
        Thread.Sleep(1000);
    }

    private static void ExtractServer(string dest)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("server.zip")
                      ?? throw new FileNotFoundException("В установщике нет server.zip");
        using var zip = new ZipArchive(s, ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName;
            // файлы app/ -> в dest/; appsettings.server.json -> в dest/
            var slash = name.IndexOf('/');
            // Drops the first path segment: "app/bin/x.dll" becomes "bin/x.dll", and "app/"
            // becomes empty and is skipped. An entry with no slash, such as
            // "appsettings.server.json", is kept as is.
            if (slash >= 0) name = name.Substring(slash + 1);
            if (string.IsNullOrEmpty(name)) continue;
            var target = Path.Combine(dest, name.Replace('/', Path.DirectorySeparatorChar));
            // Directories are recognised by the trailing slash on the entry's original name.
            if (entry.FullName.EndsWith("/"))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // проигрывание поверх старого файла может быть занято — удалим перед записью
            try { if (File.Exists(target)) File.Delete(target); } catch { }
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    private static int Netsh(params string[] args) => Run("netsh", args);
    private static int Sc(params string[] args) => Run("sc.exe", args);

    // Код выхода не 0 (или утилита не запустилась) — шаг установки не выполнен.
    private static void Check(int exitCode, string step)
    {
        // Tools that fail to start or time out arrive here as -1 from Run.
        if (exitCode != 0) throw new InvalidOperationException($"{step}: не выполнено (код {exitCode})");
    }

    // Правила кавычек командной строки Windows: аргумент с пробелом или кавычкой — в кавычках,
    // кавычки экранируются, обратные слэши перед ними удваиваются.
    private static string Quote(string a) =>
        a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? a
            : "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";

    private static int Run(string exe, string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
        // Each argument is quoted on its own, then joined with spaces, e.g. name=Signal 5080
        // becomes "name=Signal 5080".
        psi.Arguments = string.Join(" ", args.Select(Quote));
        try
        {
            using var p = Process.Start(psi);
            // Waits at most 20 seconds. On a timeout it returns -1, and the child process is not
            // killed.
            return p != null && p.WaitForExit(20000) ? p.ExitCode : -1;
        }
        catch { return -1; }
    }
}
