/*
 * Checks LDAP settings, the connection test and computer import through the admin API against a
 * local directory server. Settings builds the full settings body, with an anonymous bind by
 * default. Every PUT replaces the stored settings before TestAsync or an import reads them. The
 * expected import counts depend on what the directory holds.
 */
using System.Net.Http.Json;
using Signal.Server.Models;
using static Signal.Tests.Api;

namespace Signal.Tests;

/// <summary>Против slapd из tests/ldap/start-slapd.sh (ldap://127.0.0.1:3890, dc=signal,dc=test).</summary>
[Collection("server")]
public class LdapTests(ServerFixture server)
{
    /// <summary>
    /// LDAP_PORT overrides the port when the directory listens elsewhere.
    /// </summary>
    private static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("LDAP_PORT") ?? "3890");

    /// <summary>
    /// Every field is always sent, so each PUT fully replaces the previous settings; a null port
    /// falls back to Port.
    /// </summary>
    private static object Settings(string host = "127.0.0.1", int? port = null, string baseDn = "ou=Computers,dc=signal,dc=test",
        string bindDn = "", string? bindPassword = null) => new { host, port = port ?? Port, useSsl = false, baseDn, bindDn, bindPassword };

    private static async Task<(bool success, string info)> TestAsync(HttpClient admin)
    {
        var r = await Read(await admin.PostAsync("/api/ldap/test", null));
        return (r.GetProperty("success").GetBoolean(), r.GetProperty("info").GetString()!);
    }

    [Fact]
    public async Task Import_adds_the_directory_computers_that_are_new()
    {
        var admin = await server.AdminAsync();
        // Adds a computer that already exists in the database under a directory name, to show that
        // import does not add a copy of it.
        server.Db(db => { db.Computers.Add(new Computer { MachineName = "BUH-01" }); return db.SaveChanges(); });
        await Read(await admin.PutAsJsonAsync("/api/ldap", Settings()));
        Assert.Equal((true, "Подключение успешно"), await TestAsync(admin));

        var import = await Read(await admin.PostAsync("/api/ldap/import-computers", null));
        // Two new computers are added and three are counted as linked, while BUH-01 still appears
        // only once.
        Assert.Equal((2, 3), (import.GetProperty("imported").GetInt32(), import.GetProperty("linked").GetInt32()));
        var names = (await Read(await admin.GetAsync("/api/computers"))).EnumerateArray().Select(c => c.GetProperty("machineName").GetString()).ToList();
        Assert.Equal(1, names.Count(n => n == "BUH-01"));
        Assert.Contains("BUH-02", names);
        Assert.Contains("SKLAD-01", names);
        var events = await Read(await admin.GetAsync("/api/events?type=system"));
        Assert.Contains(events.GetProperty("items").EnumerateArray(), e => e.GetProperty("message").GetString() == "Импортировано из AD/LDAP: 2 компьютеров");
        // A second import finds nothing new to add.
        Assert.Equal(0, (await Read(await admin.PostAsync("/api/ldap/import-computers", null))).GetProperty("imported").GetInt32());
    }

    [Fact]
    public async Task Settings_keep_the_password_protected_and_bad_settings_fail_with_their_reason()
    {
        var admin = await server.AdminAsync();
        // A host made only of whitespace is treated as missing.
        await Read(await admin.PutAsJsonAsync("/api/ldap", Settings(host: " ")));
        Assert.Equal((false, "Не указан адрес сервера LDAP"), await TestAsync(admin));

        // Nothing listens on a free port, so the test reports a connection error, with the details
        // following that prefix.
        await Read(await admin.PutAsJsonAsync("/api/ldap", Settings(port: ServerFixture.FreePort())));
        var (ok, info) = await TestAsync(admin);
        Assert.False(ok);
        Assert.StartsWith("Ошибка подключения", info);

        await Read(await admin.PutAsJsonAsync("/api/ldap", Settings(baseDn: "")));
        // Import checks that both the host and Base DN are set before it connects.
        Assert.Equal("Заполните адрес сервера и Base DN", await Error(await admin.PostAsync("/api/ldap/import-computers", null)));

        await Read(await admin.PutAsJsonAsync("/api/ldap", Settings(bindDn: "cn=admin,dc=signal,dc=test", bindPassword: "пароль")));
        var saved = await Read(await admin.GetAsync("/api/ldap"));
        Assert.True(saved.GetProperty("hasPassword").GetBoolean());
        // Neither the settings read back nor the stored row contains the password as plain text.
        // Only hasPassword shows that one is set.
        Assert.DoesNotContain("пароль", saved.GetRawText());
        Assert.DoesNotContain("пароль", server.Db(db => db.Settings.Find("ldap.bindPassword")!.Value));
        // With a bind password set and useSsl false, both the test and the import refuse and ask
        // for LDAPS instead of binding.
        Assert.Contains("включите LDAPS", (await TestAsync(admin)).info);
        Assert.Contains("включите LDAPS", await Error(await admin.PostAsync("/api/ldap/import-computers", null)));
        // через API пароль не стирается: убираем его, чтобы импорт снова шёл анонимно
        server.Db(db => { db.Settings.Remove(db.Settings.Find("ldap.bindPassword")!); return db.SaveChanges(); });
    }
}
