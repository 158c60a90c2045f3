using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Signal.Server.Services;

/// <summary>Устойчивый идентификатор компьютера (для привязки лицензии).</summary>
public static class MachineId
{
    public static string Get()
    {
        var raw = Environment.MachineName;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                raw = k?.GetValue("MachineGuid") as string ?? raw;
            }
            else if (File.Exists("/etc/machine-id"))
            {
                raw = File.ReadAllText("/etc/machine-id").Trim();
            }
        }
        catch { }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16];
    }
}
