/*
 * Runs the built server installer as a real process under Mono, with sc.exe and netsh replaced on
 * PATH by stub scripts that append each call to a log file. RunAsync deletes that log before each
 * run and keeps pressing Enter to close the installer's message box. It returns the exit code
 * together with the logged calls. The single test installs, uninstalls and then forces two
 * failures, all in the same temporary folder, so its steps depend on running in this order.
 */
using System.Diagnostics;

namespace Signal.Tests;

/// <summary>Установщик под Mono и Xvfb (DISPLAY от xvfb-run); sc.exe и netsh — заглушки из stubs/.</summary>
public class InstallerTests
{
    /// <summary>
    /// Picks the most recently written build of the installer among all folders under bin, so the
    /// newest build wins when several configurations exist.
    /// </summary>
    private static readonly string Exe = Directory.GetFiles(Path.Combine(ServerFixture.Root, "001_SignalServerSetup", "bin"),
        "Signal.ServerSetup.exe", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTime).First();

    private static async Task<(int code, string[] calls)> RunAsync(string dir, string args = "", string? stubs = null)
    {
        var log = Path.Combine(dir, "calls.log");
        File.Delete(log);
        var psi = new ProcessStartInfo("mono", $"\"{Exe}\" {args}") { WorkingDirectory = dir };
        // An optional extra stub folder goes first so that its scripts shadow the standard stubs,
        // which in turn shadow any real tools further down PATH.
        psi.Environment["PATH"] = (stubs != null ? stubs + ":" : "") + Path.Combine(ServerFixture.Root, "stubs") + ":" + psi.Environment["PATH"];
        psi.Environment["SIGNAL_STUB_LOG"] = log;
        using var p = Process.Start(psi)!;
        // окно с сообщением закрывается клавишей Enter
        for (var i = 0; i < 120 && !p.WaitForExit(1000); i++)
            Process.Start("xdotool", "key Return")!.WaitForExit();
        // If the process is still running after about 120 seconds of key presses, the test fails
        // here.
        Assert.True(p.HasExited);
        // A run that called no stub leaves no log, which gives an empty call list.
        return (p.ExitCode, File.Exists(log) ? File.ReadAllLines(log) : []);
    }

    [Fact]
    public async Task Install_unpacks_the_server_and_registers_the_service_and_uninstall_removes_it()
    {
        var dir = Directory.CreateTempSubdirectory("signal-setup").FullName;
        var target = Path.Combine(dir, "Signal Server");

        var (code, calls) = await RunAsync(dir);
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(target, "Signal.Server.exe")));
        Assert.True(File.Exists(Path.Combine(target, "Signal.Server.dll")));
        Assert.True(File.Exists(Path.Combine(target, "appsettings.server.json")));
        // Install first stops and deletes any existing service and both firewall rules. It then
        // adds the TCP 5080 and UDP 41888 rules, and creates, describes, sets restart-on-failure
        // for and starts the service, in exactly this order.
        Assert.Equal(new[]
        {
            "sc.exe [stop] [SignalServer]",
            "sc.exe [delete] [SignalServer]",
            "netsh [advfirewall] [firewall] [delete] [rule] [name=Signal 5080]",
            "netsh [advfirewall] [firewall] [add] [rule] [name=Signal 5080] [dir=in] [action=allow] [protocol=TCP] [localport=5080]",
            "netsh [advfirewall] [firewall] [delete] [rule] [name=Signal discovery 41888]",
            "netsh [advfirewall] [firewall] [add] [rule] [name=Signal discovery 41888] [dir=in] [action=allow] [protocol=UDP] [localport=41888]",
            "sc.exe [create] [SignalServer] [binPath=] [\"Signal Server/Signal.Server.exe\"] [start=] [auto] [obj=] [LocalSystem] [DisplayName=] [Signal Server]",
            "sc.exe [description] [SignalServer] [Signal - сервер централизованных уведомлений]",
            "sc.exe [failure] [SignalServer] [reset=] [60] [actions=] [restart/5000/restart/5000/restart/5000]",
            "sc.exe [start] [SignalServer]",
        }, calls);

        (code, calls) = await RunAsync(dir, "uninstall");
        Assert.Equal(0, code);
        // Uninstall removes the installed folder and undoes the service and both firewall rules,
        // and does nothing else.
        Assert.False(Directory.Exists(target));
        Assert.Equal(new[]
        {
            "sc.exe [stop] [SignalServer]",
            "sc.exe [delete] [SignalServer]",
            "netsh [advfirewall] [firewall] [delete] [rule] [name=Signal 5080]",
            "netsh [advfirewall] [firewall] [delete] [rule] [name=Signal discovery 41888]",
        }, calls);

        // папку установки не создать (на её месте файл) — сообщение об ошибке и код 1
        File.WriteAllText(target, "");
        (code, calls) = await RunAsync(dir);
        Assert.Equal(1, code);
        // Because it fails while creating the folder, the installer never reaches sc.exe create.
        Assert.DoesNotContain(calls, c => c.StartsWith("sc.exe [create]"));

        // служба не запустилась (sc.exe start вернул ошибку) — сообщение об ошибке и код 1, а не «установлен и запущен»
        File.Delete(target);
        var failing = Directory.CreateTempSubdirectory("signal-sc").FullName;
        // This stub exits with status 1 only when its first argument is start, so every other
        // sc.exe call succeeds. It writes no log, so the returned calls are ignored.
        File.WriteAllText(Path.Combine(failing, "sc.exe"), "#!/usr/bin/env bash\n[ \"$1\" != start ]\n");
        // Without the execute bit, the stub could not be run from PATH.
        File.SetUnixFileMode(Path.Combine(failing, "sc.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        (code, _) = await RunAsync(dir, stubs: failing);
        Assert.Equal(1, code);
    }
}
