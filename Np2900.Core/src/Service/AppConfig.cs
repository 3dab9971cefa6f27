using System.Text.Json;
using System.Text.Json.Serialization;
using Np2900.Core.Job;

namespace Np2900.Core.Service;

/// <summary>The app's settings, kept as JSON under <see cref="AppPaths"/>.</summary>
public sealed class AppConfig
{
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>The print settings' factory values.</summary>
    private static readonly RenderOptions Defaults = new();

    private string _path = AppPaths.ConfigFile;

    /// <summary>UI language code; empty follows Windows.</summary>
    public string Language { get; set; } = "";

    /// <summary>Days a finished job stays on the list and its printed PDF in done/.</summary>
    public int KeepDoneDays { get; set; } = 7;

    /// <summary>Show the window when a job of this PC starts printing.</summary>
    public bool ShowWindowOnPrint { get; set; } = true;

    /// <summary>Show the window when a job needs a hand or fails.</summary>
    public bool ShowWindowOnError { get; set; }

    public int Darkness { get; set; } = Defaults.Darkness;

    public bool FullBleedFit { get; set; } = Defaults.FullBleedFit;

    public double FullBleedMarginMm { get; set; } = Defaults.FullBleedMarginMm;

    [JsonIgnore]
    public RenderOptions RenderOptions => new()
    {
        Darkness = Darkness,
        FullBleedFit = FullBleedFit,
        FullBleedMarginMm = FullBleedMarginMm,
    };

    /// <summary>A missing or broken file gives the defaults.</summary>
    public static AppConfig Load(string? path = null)
    {
        path ??= AppPaths.ConfigFile;
        AppConfig? c = null;
        try
        {
            if (File.Exists(path))
                c = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Opts);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Warn("config: " + ex.Message + " - using the defaults");
        }
        c ??= new AppConfig();
        c._path = path;
        return c;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opts));
        File.Move(tmp, _path, true);
    }

    /// <summary>Puts the print settings back to their factory values.</summary>
    public void ResetPrintSettings()
    {
        Darkness = Defaults.Darkness;
        FullBleedFit = Defaults.FullBleedFit;
        FullBleedMarginMm = Defaults.FullBleedMarginMm;
    }
}
