/*
 * Picks one supported UI language and a matching culture, then looks up translated strings through
 * a resource manager using that culture. Until Init runs, Code is "en" and Culture is invariant. T
 * and F fall back to the key itself when a string or resource set is missing, while TryT returns
 * null so callers can detect absence. Layout flows right-to-left only for Arabic.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace Np2900.App;

/// <summary>Localization, RTL and font handling.</summary>
public static class L10n
{
    /// <summary>Display names for the language picker (UI-language list). Native names stay as-is.</summary>
    public static readonly (string Code, string Name)[] Languages =
    {
        ("en", "English"),
        ("vi", "Tiếng Việt"),
        ("zh", "中文"),
        ("my", "မြန်မာ"),
        ("hi", "हिन्दी"),
        ("ar", "العربية"),
        ("th", "ไทย"),
        ("lo", "ລາວ"),
        ("km", "ខ្មែរ"),
    };

    private static readonly ResourceManager Rm = new("Np2900.App.Strings", typeof(L10n).Assembly);

    public static string Code { get; private set; } = "en";
    public static CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;
    public static System.Windows.FlowDirection Flow => Code == "ar" ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;

    /// <summary>Stacked fonts so each script resolves its own face.</summary>
    public static readonly System.Windows.Media.FontFamily UiFont =
        new("Segoe UI, Leelawadee UI, Khmer UI, Lao UI, Microsoft YaHei UI, Myanmar Text, Nirmala UI");

    public static void Init(string configured)
    {
        // A non-empty setting wins; otherwise the OS UI language's two-letter name is used.
        var lang = (configured.Length > 0 ? configured : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName).ToLowerInvariant();
        // Ordinal prefix match, so "zh-tw" maps to "zh"; an unmatched code such as "fr" yields a
        // default tuple whose Code is null, falling back to "en".
        Code = Languages.FirstOrDefault(l => lang.StartsWith(l.Code, StringComparison.Ordinal)).Code ?? "en";
        Culture = Code switch
        {
            "vi" => new CultureInfo("vi"),
            "zh" => new CultureInfo("zh-Hans"),
            "my" => new CultureInfo("my"),
            "hi" => new CultureInfo("hi"),
            "ar" => new CultureInfo("ar-IQ"),
            "th" => Gregorian("th-TH"),
            "lo" => new CultureInfo("lo-LA"),
            "km" => new CultureInfo("km-KH"),
            _ => CultureInfo.InvariantCulture,
        };
    }

    private static CultureInfo Gregorian(string name)
    {
        var culture = (CultureInfo)new CultureInfo(name).Clone();
        // Thai culture defaults to the Thai Buddhist calendar, so without this, dates would show
        // Buddhist-era years.
        culture.DateTimeFormat.Calendar = new GregorianCalendar();
        return culture;
    }

    public static string T(string key)
    {
        try
        {
            return Rm.GetString(key, Culture) ?? key;
        }
        catch (MissingManifestResourceException)
        {
            return key;
        }
    }

    /// <summary>
    /// Arguments are formatted with Culture, so numbers and dates follow the chosen language.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(Culture, T(key), args);

    public static string? TryT(string key)
    {
        try
        {
            return Rm.GetString(key, Culture);
        }
        catch (MissingManifestResourceException)
        {
            return null;
        }
    }
}
