/*
 * Checks the server's admin API for authentication, settings, branding, agent downloads, backups
 * and licensing, and calls LicenseService.Evaluate directly. Api at the end holds the shared
 * helpers. Read asserts success and parses JSON, Error asserts a failure status and returns its
 * message, Note builds a notification body and DueNowAsync posts one that is already due. Tests
 * that change shared state put it back before they end, because the whole collection uses one
 * server; this covers the admin password, branding and the stored licence key.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Signal.Server.Services;
using static Signal.Tests.Api;

namespace Signal.Tests;

[Collection("server")]
public class ServerApiTests(ServerFixture server)
{
    [Fact]
    public async Task Login_token_guards_admin_routes_and_password_change_ends_sessions()
    {
        var anon = server.Anonymous();
        // Only ping answers without a token. Protected routes and a wrong password both give 401.
        Assert.Equal("Signal", (await Read(await anon.GetAsync("/api/ping"))).GetProperty("app").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/serverinfo")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("/api/login", new { password = "wrong" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PutAsJsonAsync("/api/branding", new { brandName = "X" })).StatusCode);

        var admin = await server.AdminAsync();
        var info = await Read(await admin.GetAsync("/api/serverinfo"));
        // Server info reports the https scheme and the fixture's port.
        Assert.Equal("https", info.GetProperty("scheme").GetString());
        Assert.Equal(server.Port, info.GetProperty("port").GetInt32());

        await Read(await admin.PutAsJsonAsync("/api/settings", new { orgName = "ООО Ромашка" }));
        Assert.Equal("ООО Ромашка", (await Read(await admin.GetAsync("/api/settings"))).GetProperty("orgName").GetString());

        // Changing the password ends existing sessions, so the old token gets 401 at once.
        Assert.True((await Read(await admin.PutAsJsonAsync("/api/settings", new { adminPassword = "secret" }))).GetProperty("passwordChanged").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await admin.GetAsync("/api/settings")).StatusCode);
        var again = await server.AdminAsync("secret");
        // Restores the previous password for the other tests on the same server.
        await Read(await again.PutAsJsonAsync("/api/settings", new { adminPassword = "admin" }));
    }

    [Fact]
    public async Task Branding_is_checked_saved_uploaded_and_reset()
    {
        var admin = await server.AdminAsync();
        // An accent that is not a plain colour value is rejected with a message about the colour.
        Assert.Contains("цвет", await Error(await admin.PutAsJsonAsync("/api/branding", new { accent = "red;}" })));
        await Read(await admin.PutAsJsonAsync("/api/branding", new { brandName = "Маяк", accent = "#112233" }));
        var b = await Read(await server.Anonymous().GetAsync("/api/branding"));
        Assert.Equal("Маяк", b.GetProperty("brandName").GetString());
        Assert.Equal("#112233", b.GetProperty("accent").GetString());

        // The content is three arbitrary bytes, so the upload check goes only by file name.
        // logo.exe is refused while logo.png is accepted with the same content.
        MultipartFormDataContent Logo(string name) => new() { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", name } };
        Assert.Contains("PNG", await Error(await admin.PostAsync("/api/branding/logo", Logo("logo.exe"))));
        var url = (await Read(await admin.PostAsync("/api/branding/logo", Logo("logo.png")))).GetProperty("url").GetString()!;
        // The returned URL serves the uploaded bytes unchanged to anonymous clients, and that URL
        // becomes the dark logo.
        Assert.Equal(new byte[] { 1, 2, 3 }, await server.Anonymous().GetByteArrayAsync(url));
        Assert.Equal(url, (await Read(await server.Anonymous().GetAsync("/api/branding"))).GetProperty("logoDark").GetString());

        await Read(await admin.PostAsync("/api/branding/reset", null));
        b = await Read(await server.Anonymous().GetAsync("/api/branding"));
        Assert.Equal(Branding.DefaultBrand, b.GetProperty("brandName").GetString());
        // After a reset, the dark logo still points to a URL that can be fetched.
        Assert.Equal(HttpStatusCode.OK, (await server.Anonymous().GetAsync(b.GetProperty("logoDark").GetString())).StatusCode);
    }

    [Fact]
    public async Task Agent_config_and_download_carry_server_address_and_key()
    {
        var admin = await server.AdminAsync();
        var key = server.ClientKey;
        var status = await Read(await admin.GetAsync("/api/agent/status"));
        Assert.Equal(key, status.GetProperty("clientKey").GetString());
        var config = await Read(await admin.GetAsync("/api/agent/config"));
        Assert.Equal(key, config.GetProperty("clientKey").GetString());
        Assert.EndsWith($":{server.Port}", config.GetProperty("url").GetString());

        File.Delete(server.SetupPath);
        // With no agent setup file in place, download answers 404 with a message that says so.
        Assert.Contains("не размещён", await Error(await admin.GetAsync("/api/agent/download"), HttpStatusCode.NotFound));

        // A tiny fake setup file, to which the download appends a configuration trailer.
        await File.WriteAllBytesAsync(server.SetupPath, "MZsetup"u8.ToArray());
        var bytes = await admin.GetByteArrayAsync("/api/agent/download?url=https://127.0.0.1:1234/");
        Assert.Equal("MZsetup"u8.ToArray(), bytes[..7]);
        // The file ends with the JSON, then its length as a 4-byte integer, then the 8-byte magic.
        // With 7 setup bytes and JSON of length L, the file is 7 + L + 12 bytes long. So the
        // length sits at Length - 12, and the JSON ends right there.
        Assert.Equal(AgentSetupConfig.Magic, bytes[^8..]);
        var length = BitConverter.ToInt32(bytes, bytes.Length - 12);
        var trailer = JsonDocument.Parse(bytes.AsMemory(bytes.Length - 12 - length, length)).RootElement;
        // serverUrl drops the trailing slash from the url query.
        Assert.Equal("https://127.0.0.1:1234", trailer.GetProperty("serverUrl").GetString());
        Assert.Equal(key, trailer.GetProperty("clientKey").GetString());
        Assert.True((await Read(await admin.GetAsync("/api/agent/status"))).GetProperty("hasSetup").GetBoolean());
    }

    [Fact]
    public async Task Backups_are_created_listed_and_only_their_files_served()
    {
        var admin = await server.AdminAsync();
        var made = (await Read(await admin.PostAsync("/api/backups", null))).GetProperty("fileName").GetString()!;
        var list = await Read(await admin.GetAsync("/api/backups"));
        // The backup just made is listed first.
        Assert.Equal(made, list[0].GetProperty("fileName").GetString());
        var copy = await admin.GetByteArrayAsync("/api/backups/download?name=" + made);
        // A backup is a SQLite database file, recognised by its 16-byte header.
        Assert.Equal("SQLite format 3\0"u8.ToArray(), copy[..16]);
        // A name that leads outside the backup folder is answered with 404, so only the listed
        // backup files are served.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/backups/download?name=../signal.db")).StatusCode);
    }

    [Fact]
    public async Task License_is_trial_and_made_up_keys_and_the_licence_server_refuse()
    {
        var admin = await server.AdminAsync();
        var lic = await Read(await admin.GetAsync("/api/license"));
        Assert.Equal("Trial", lic.GetProperty("state").GetString());
        // The remaining trial days lie between 1 and the full trial length.
        Assert.InRange(lic.GetProperty("days").GetInt32(), 1, LicenseService.TrialDays);
        Assert.True(lic.GetProperty("onlineEnabled").GetBoolean());
        // A made-up key is reported as invalid, and online activation refuses an unknown key.
        // Neither attempt changes the Trial state.
        Assert.Contains("недействителен", await Error(await admin.PutAsJsonAsync("/api/license", new { key = "eyJ0eXBlIjoiUGVycGV0dWFsIn0.AAAA" })));
        Assert.Contains("ключ не найден", await Error(await admin.PostAsJsonAsync("/api/license/activate-online", new { key = "ABCD-EFGH" })));
        Assert.Equal("Trial", (await Read(await admin.GetAsync("/api/license"))).GetProperty("state").GetString());

        // подменённый в базе ключ: лицензия недействительна, и рассылка запрещена
        server.Db(db => { db.Settings.Add(new() { Key = "license.key", Value = "подделка" }); return db.SaveChanges(); });
        // A stored key that fails verification makes the state Invalid. Creating a notification
        // then answers 402 Payment Required.
        Assert.Equal("Invalid", (await Read(await admin.GetAsync("/api/license"))).GetProperty("state").GetString());
        Assert.Contains("Требуется лицензия", await Error(await admin.PostAsJsonAsync("/api/notifications", Note("Без лицензии")), HttpStatusCode.PaymentRequired));
        // Removes the bad key so that later tests run under the trial again.
        server.Db(db => { db.Settings.Remove(db.Settings.Find("license.key")!); return db.SaveChanges(); });
    }

    [Fact]
    public void License_state_follows_the_trial_dates_and_the_key()
    {
        var first = new DateTime(2026, 1, 10, 15, 0, 0);
        // On 10 Jan, the day of the first start, the full trial remains. On 8 Feb, 29 days later,
        // one day is left. On 9 Feb, 30 days later, the state is NoLicense and inactive.
        var trial = LicenseService.Evaluate(null, first, new DateOnly(2026, 1, 10));
        Assert.Equal((LicenseState.Trial, LicenseService.TrialDays, true), (trial.State, trial.TrialDaysLeft, trial.Active));
        Assert.Equal(1, LicenseService.Evaluate(null, first, new DateOnly(2026, 2, 8)).TrialDaysLeft);
        var over = LicenseService.Evaluate(null, first, new DateOnly(2026, 2, 9));
        Assert.Equal((LicenseState.NoLicense, false), (over.State, over.Active));
        // A key that fails verification gives Invalid even inside the trial period.
        Assert.Equal(LicenseState.Invalid, LicenseService.Evaluate("eyJ0eXBlIjoiUGVycGV0dWFsIn0.AAAA", first, new DateOnly(2026, 1, 10)).State);
    }
}

public static class Api
{
    /// <summary>
    /// An empty body returns a default JsonElement that has no properties to read. A failing status
    /// fails the test with the code and body in the message.
    /// </summary>
    public static async Task<JsonElement> Read(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// The failure response must be JSON with an error string. The expected status defaults to 400.
    /// </summary>
    public static async Task<string> Error(HttpResponseMessage r, HttpStatusCode code = HttpStatusCode.BadRequest)
    {
        Assert.Equal(code, r.StatusCode);
        return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!;
    }

    /// <summary>
    /// The defaults give a Modal, High-priority note for all computers, scheduled 30 days ahead in
    /// local time as a sortable string. Each public property of extra is copied in under its exact
    /// name, replacing a default or adding a field, so callers use the API's camelCase names.
    /// </summary>
    public static object Note(string title, string? scheduledAt = null, object? extra = null)
    {
        var n = new Dictionary<string, object?>
        {
            ["title"] = title, ["body"] = "Текст", ["scheduledAt"] = scheduledAt ?? DateTime.Now.AddDays(30).ToString("s"),
            ["displayMode"] = "Modal", ["priority"] = "High", ["targetType"] = "All", ["targetIds"] = Array.Empty<int>(),
        };
        foreach (var p in extra?.GetType().GetProperties() ?? []) n[p.Name] = p.GetValue(extra);
        return n;
    }

    /// <summary>
    /// Scheduled one second in the past so the scheduler treats it as due at once. Returns the new
    /// notification's id.
    /// </summary>
    public static async Task<int> DueNowAsync(HttpClient admin, string title, string targetType, int[] ids, string recurrence = "None") =>
        (await Read(await admin.PostAsJsonAsync("/api/notifications", Note(title, DateTime.Now.AddSeconds(-1).ToString("s"),
            new { targetType, targetIds = ids, recurrence })))).GetProperty("id").GetInt32();
}
