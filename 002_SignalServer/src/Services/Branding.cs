/*
 * Reads organisation and brand settings from the Settings table into a BrandingDto, putting a
 * default in place of each missing or blank value. Accent colours also pass through Color, so only
 * a 3- or 6-digit hex string reaches the result.
 */
namespace Signal.Server.Services;

using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Signal.Server.Data;

public record BrandingDto(string OrgName, string BrandName, string Accent, string Accent2,
    string FooterText, string LogoDark, string LogoLight);

/// <summary>Брендинг: ключи brand.* и orgName; безопасные значения по умолчанию.</summary>
public static class Branding
{
    public const string DefaultAccent = "#6366F1";
    public const string DefaultAccent2 = "#4F46E5";
    public const string DefaultBrand = "Signal";
    public const string DefaultFooter = "Разработка Example Studio · support@studio.example";
    public const string DefaultLogoDark = "/assets/logo-dark-256.png";
    public const string DefaultLogoLight = "/assets/logo-light-256.png";

    // строго hex — защита от CSS-инъекции через :root { --signal-accent: X }
    private static readonly Regex HexColor = new(@"^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6})$", RegexOptions.Compiled);

    /// <summary>
    /// The value is trimmed before matching, so " #abc " is valid and null is not. The pattern is
    /// anchored at both ends, so "#abc;" or a named colour such as "red" fails.
    /// </summary>
    public static bool IsValidColor(string? c) => c != null && HexColor.IsMatch(c.Trim());

    /// <summary>
    /// Returns the trimmed value, the same text IsValidColor tested, rather than the original. For
    /// example, Color(" #fff ", d) gives "#fff".
    /// </summary>
    public static string Color(string? value, string fallback) =>
        IsValidColor(value) ? value!.Trim() : fallback;

    public static async Task<BrandingDto> LoadAsync(AppDb db)
    {
        // One query loads every brand.* key plus orgName into a dictionary keyed by the setting
        // key.
        var map = await db.Settings.Where(s => s.Key.StartsWith("brand.") || s.Key == "orgName")
            .ToDictionaryAsync(s => s.Key, s => s.Value);
        // A whitespace-only stored value counts as absent, so a blank setting falls back to the
        // default instead of producing an empty field.
        string Get(string key, string def) => map.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : def;
        return new BrandingDto(
            Get("orgName", ""),
            Get("brand.name", DefaultBrand),
            Color(Get("brand.accent", DefaultAccent), DefaultAccent),
            Color(Get("brand.accent2", DefaultAccent2), DefaultAccent2),
            Get("brand.footer", DefaultFooter),
            Get("brand.logoDark", DefaultLogoDark),
            Get("brand.logoLight", DefaultLogoLight));
    }
}
