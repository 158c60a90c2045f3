/*
 * Loads LDAP connection settings from the Settings table, keeping the bind password encrypted
 * through DataProtection. The settings are used either to test a bind or to import computer names
 * from the directory into the Computers table. Test and ImportComputersAsync both refuse a
 * password without SSL before opening a bound connection through Connect. Failures come back as
 * messages in the returned tuple rather than as exceptions.
 */
namespace Signal.Server.Services;

using System.DirectoryServices.Protocols;
using System.Net;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Signal.Server.Data;
using Signal.Server.Models;

/// <summary>Подключение к домену по LDAP(S) — Active Directory и OpenLDAP.
/// Пароль сервисной учётки хранится зашифрованным через DataProtection.</summary>
public class LdapService
{
    private readonly IDataProtector _protector;

    public LdapService(IDataProtectionProvider dp)
    {
        // The purpose string ties this protector to its data: only a protector created with the
        // same purpose can unprotect what it produces.
        _protector = dp.CreateProtector("Signal.Ldap.BindPassword");
    }

    /// <summary>
    /// An empty password is stored as an empty string rather than as ciphertext, and Unprotect maps
    /// it back to empty.
    /// </summary>
    public string ProtectPassword(string plain) => string.IsNullOrEmpty(plain) ? "" : _protector.Protect(plain);

    private string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored))
        {
            return "";
        }
        // A value that cannot be unprotected, for example one protected under other keys, gives an
        // empty password instead of throwing, so LoadAsync still succeeds.
        try
        {
            return _protector.Unprotect(stored);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Each key is looked up separately by primary key. A missing host, DN or password becomes
    /// empty, and a missing or non-numeric port becomes 389. SSL is on only when the stored value
    /// is exactly "true".
    /// </summary>
    public async Task<LdapSettings> LoadAsync(AppDb db) => new(
        Host: (await db.Settings.FindAsync("ldap.host"))?.Value ?? "",
        Port: int.TryParse((await db.Settings.FindAsync("ldap.port"))?.Value, out var p) ? p : 389,
        UseSsl: (await db.Settings.FindAsync("ldap.ssl"))?.Value == "true",
        BaseDn: (await db.Settings.FindAsync("ldap.baseDn"))?.Value ?? "",
        BindDn: (await db.Settings.FindAsync("ldap.bindDn"))?.Value ?? "",
        BindPassword: Unprotect((await db.Settings.FindAsync("ldap.bindPassword"))?.Value ?? ""));

    public record LdapSettings(string Host, int Port, bool UseSsl, string BaseDn, string BindDn, string BindPassword);

    /// <summary>Пароль без LDAPS ушёл бы по сети открытым текстом.</summary>
    private static string? SecurityViolation(LdapSettings s) =>
        !string.IsNullOrEmpty(s.BindPassword) && !s.UseSsl
            ? "Для входа с паролем включите LDAPS (SSL) — иначе пароль уйдёт по сети открытым текстом."
            : null;

    private static LdapConnection Connect(LdapSettings s)
    {
        var id = new LdapDirectoryIdentifier(s.Host, s.Port);
        // With no bind DN the connection carries no credentials; otherwise the DN and password
        // form the credential.
        var conn = string.IsNullOrEmpty(s.BindDn)
            ? new LdapConnection(id)
            : new LdapConnection(id, new NetworkCredential(s.BindDn, s.BindPassword));
        // Basic auth performs a simple bind with the DN and password, which is why
        // SecurityViolation requires SSL whenever a password is set.
        conn.AuthType = AuthType.Basic;
        conn.SessionOptions.ProtocolVersion = 3;
        if (s.UseSsl)
        {
            conn.SessionOptions.SecureSocketLayer = true;
        }
        conn.Timeout = TimeSpan.FromSeconds(15);
        // Bind runs here, so an unreachable host or wrong credentials throws at this point, and
        // the callers' catch blocks turn that into a message.
        conn.Bind();
        return conn;
    }

    public (bool ok, string message) Test(LdapSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.Host))
        {
            return (false, "Не указан адрес сервера LDAP");
        }
        var sec = SecurityViolation(s);
        if (sec != null)
        {
            return (false, sec);
        }
        try
        {
            using var _ = Connect(s);
            return (true, "Подключение успешно");
        }
        catch (Exception ex)
        {
            return (false, "Ошибка подключения: " + ex.Message);
        }
    }

    /// <summary>Импорт компьютеров из домена в реестр компьютеров (выборка objectClass=computer).</summary>
    public async Task<(int added, int total, string? error)> ImportComputersAsync(AppDb db, LdapSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.Host) || string.IsNullOrWhiteSpace(s.BaseDn))
        {
            return (0, 0, "Заполните адрес сервера и Base DN");
        }
        var sec = SecurityViolation(s);
        if (sec != null)
        {
            return (0, 0, sec);
        }
        try
        {
            using var conn = Connect(s);
            // Searches the whole subtree under BaseDn and requests only name and dNSHostName; the
            // code below reads only name.
            var req = new SearchRequest(s.BaseDn, "(objectClass=computer)", SearchScope.Subtree, "name", "dNSHostName");
            var resp = (SearchResponse)conn.SendRequest(req);
            var added = 0;
            var total = 0;
            foreach (SearchResultEntry entry in resp.Entries)
            {
                var name = GetAttr(entry, "name");
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }
                // total counts every entry that has a name, while added counts only names not
                // already present in Computers.
                total++;
                if (!await db.Computers.AnyAsync(c => c.MachineName == name))
                {
                    db.Computers.Add(new Computer { MachineName = name, UserName = "", IpAddress = "" });
                    added++;
                }
            }
            // When nothing is new, nothing is saved and no event is written. Otherwise the new
            // computers and one summary event are committed together by a single SaveChangesAsync.
            if (added > 0)
            {
                db.Events.Add(new EventLog { Type = "system", Message = $"Импортировано из AD/LDAP: {added} компьютеров" });
                await db.SaveChangesAsync();
            }
            return (added, total, null);
        }
        catch (Exception ex)
        {
            return (0, 0, "Ошибка импорта: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the attribute's first value as text, or null when the attribute is absent or empty;
    /// the caller skips such an entry.
    /// </summary>
    private static string? GetAttr(SearchResultEntry e, string name) =>
        e.Attributes.Contains(name) && e.Attributes[name].Count > 0 ? e.Attributes[name][0]?.ToString() : null;
}
