/*
 * Decides whether the server runs as trial, licensed, expired, invalid or unlicensed. GetAsync
 * reads the stored key and first-run time from the Settings table, records the first run once, and
 * passes both, with ClockGuard's today, to Evaluate. A key is accepted only when Parse verifies
 * its ECDSA P-256 signature with the embedded public key before reading its JSON payload.
 * SetKeyAsync stores a key that passes. ActivateOnlineAsync fetches a key through
 * OnlineLicenseClient and hands it to SetKeyAsync, so online keys meet the same check.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Signal.Server.Data;
using Signal.Server.Models;

namespace Signal.Server.Services;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LicenseState
{
    Trial,
    Licensed,
    Expired,
    Invalid,
    NoLicense
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LicenseType { Perpetual, Term }

/// <summary>
/// Лицензия: пробный период от первого запуска (TrialMarker), сегодняшняя дата — через ClockGuard,
/// затем ключ. Ключ — «данные.подпись» (base64url): JSON {type, expiry}, подписанный ECDSA P-256
/// поставщика; здесь хранится только открытый ключ, закрытого в программе нет.
/// </summary>
public class LicenseService
{
    public const int TrialDays = 30;

    private const string VendorPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3yiUwjW7AzDetZNK9e91NfOMWQ02L3TMtnQQLVRk94XV02q8reY61CLNUzbZI+76tSCQGM6A9n7BXkT0V/3Aog==";

    private readonly OnlineLicenseClient _online;

    public LicenseService(OnlineLicenseClient online) => _online = online;

    private record KeyData(LicenseType Type, DateOnly? Expiry);

    public async Task<LicenseInfo> GetAsync(AppDb db)
    {
        var key = (await db.Settings.FindAsync("license.key"))?.Value;
        var stored = await db.Settings.FindAsync("license.firstRun");
        // A stored value is parsed as round-trip ISO 8601, matching the "o" format written below.
        // A missing or unparseable value passes null to TrialMarker.Ensure, whose result becomes
        // the first-run time.
        var firstRun = TrialMarker.Ensure(DateTime.TryParse(stored?.Value, null, DateTimeStyles.RoundtripKind, out var d) ? d : null);
        // The first-run row is written only when none exists, so later calls keep the same trial
        // start.
        if (stored == null)
        {
            db.Settings.Add(new Setting { Key = "license.firstRun", Value = firstRun.ToString("o") });
            await db.SaveChangesAsync();
        }
        return Evaluate(key, firstRun, ClockGuard.EffectiveToday());
    }

    /// <summary>Состояние лицензии по ключу, дате первого запуска и «сегодня».</summary>
    public static LicenseInfo Evaluate(string? key, DateTime firstRun, DateOnly today)
    {
        // A non-empty key always decides the state, even when it is invalid; the trial is counted
        // only when no key is stored.
        if (!string.IsNullOrEmpty(key))
        {
            var k = Parse(key);
            if (k == null) return new LicenseInfo { State = LicenseState.Invalid };
            // Perpetual keys never expire. For Term keys a null Expiry compares false and counts
            // as licensed, and a key expiring today is still licensed.
            var expired = k.Type == LicenseType.Term && k.Expiry < today;
            return new LicenseInfo { State = expired ? LicenseState.Expired : LicenseState.Licensed, Type = k.Type, Expiry = k.Expiry };
        }
        // Counted in whole calendar days. First run on day N and today N+10 gives 30 - 10 = 20
        // days left; on N+30 the result is 0 and the state becomes NoLicense.
        var left = TrialDays - (today.DayNumber - DateOnly.FromDateTime(firstRun).DayNumber);
        return left > 0
            ? new LicenseInfo { State = LicenseState.Trial, TrialDaysLeft = left }
            : new LicenseInfo { State = LicenseState.NoLicense };
    }

    public async Task<(bool ok, string? error)> SetKeyAsync(AppDb db, string key)
    {
        key = key.Trim();
        var k = Parse(key);
        if (k == null) return (false, "Ключ лицензии недействителен");
        // Uses the same ClockGuard date as Evaluate, so an already-expired term key is refused
        // instead of stored.
        if (k.Type == LicenseType.Term && k.Expiry < ClockGuard.EffectiveToday()) return (false, "Срок действия ключа истёк");
        var s = await db.Settings.FindAsync("license.key");
        // Upserts the key and logs the event; one SaveChangesAsync call persists both.
        if (s == null) db.Settings.Add(new Setting { Key = "license.key", Value = key });
        else s.Value = key;
        db.Events.Add(new EventLog { Type = "system", Message = "Применён ключ лицензии" });
        await db.SaveChangesAsync();
        return (true, null);
    }

    public async Task<(bool ok, string? error)> ActivateOnlineAsync(AppDb db, string key)
    {
        if (!_online.Enabled) return (false, "Онлайн-активация не настроена: не задан адрес сервера лицензий");
        // The license returned by the server is what gets stored, not the entered key, and only
        // after SetKeyAsync verifies its signature.
        var (ok, license, error) = await _online.ActivateAsync(key.Trim(), MachineId.Get());
        return ok && license != null ? await SetKeyAsync(db, license) : (false, error);
    }

    private static KeyData? Parse(string key)
    {
        try
        {
            var parts = key.Split('.');
            // Expects exactly one dot, separating payload and signature, each base64url-encoded.
            if (parts.Length != 2) return null;
            var payload = Base64Url.DecodeFromChars(parts[0]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
            // The signature covers the raw payload bytes hashed with SHA-256, and the JSON is read
            // only after it verifies.
            if (!ecdsa.VerifyData(payload, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256))
                return null;
            // Web defaults match camelCase names such as type and expiry, and LicenseType is read
            // from its string name through its converter.
            return JsonSerializer.Deserialize<KeyData>(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            // Malformed base64, JSON or key data all map to null, which callers treat as an
            // invalid key; other exceptions propagate.
            return null;
        }
    }
}

/// <summary>Онлайн-активация на сервере лицензий поставщика (настройка License:ServerUrl).</summary>
public class OnlineLicenseClient
{
    /// <summary>
    /// One HttpClient is shared by all instances. A request running past 15 seconds surfaces as
    /// TaskCanceledException, which is caught below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly string _serverUrl;

    /// <summary>
    /// A missing setting gives an empty URL and disables activation. A trailing slash is stripped
    /// so that appending /activate yields a single slash.
    /// </summary>
    public OnlineLicenseClient(IConfiguration config) => _serverUrl = (config["License:ServerUrl"] ?? "").TrimEnd('/');

    public bool Enabled => !string.IsNullOrWhiteSpace(_serverUrl);

    private record ActivationAnswer(bool Ok, string? License, string? Error);

    /// <returns>(принят, подписанный ключ лицензии, причина отказа)</returns>
    public async Task<(bool ok, string? license, string? error)> ActivateAsync(string key, string deviceId)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(_serverUrl + "/activate", new { key, deviceId });
            // The body is parsed even for error statuses, so a refusal can carry the server's own
            // Error text.
            var answer = await resp.Content.ReadFromJsonAsync<ActivationAnswer>();
            if (resp.IsSuccessStatusCode && answer is { Ok: true }) return (true, answer.License, null);
            // Without an Error in the body, the message falls back to the HTTP status code, for
            // example 403.
            return (false, null, answer?.Error ?? $"Сервер лицензий отказал ({(int)resp.StatusCode})");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network failure, timeout and a non-JSON reply all become a failure result instead of
            // an exception.
            return (false, null, "Сервер лицензий недоступен: " + ex.Message);
        }
    }
}
