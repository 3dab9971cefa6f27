using System.Security.Cryptography;
using System.Text.Json;

namespace Np2900.Core.Update;

/// <summary>
/// manifest.json under the update channel's base URL: the published version, the installer's
/// file name beside it, and the installer's SHA-256 and size.
/// </summary>
public sealed class DriverManifest
{
    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    public string Version { get; init; } = "";
    public string File { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Size { get; init; }

    /// <summary>Reads the manifest, refusing one whose version does not parse, whose file name is
    /// not a plain name or whose hash is not 64 hex digits. An HTTP error status surfaces as
    /// <see cref="HttpRequestException"/> with that status.</summary>
    public static async Task<DriverManifest> FetchVerifiedAsync(HttpClient http, string baseUrl)
    {
        using var response = await http.GetAsync(baseUrl + "manifest.json");
        response.EnsureSuccessStatusCode();
        var m = JsonSerializer.Deserialize<DriverManifest>(await response.Content.ReadAsStringAsync(), Opts)
                ?? throw new InvalidDataException("the manifest is empty");
        if (Parts(m.Version) is null)
            throw new InvalidDataException($"the manifest's version \"{m.Version}\" does not parse");
        if (m.File.Length == 0 || m.File != Path.GetFileName(m.File) || m.File.Contains('/') || m.File.Contains('\\') || m.File is "." or "..")
            throw new InvalidDataException($"the manifest's file \"{m.File}\" is not a plain file name");
        if (m.Sha256.Length != 64 || !m.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("the manifest's SHA-256 is not 64 hex digits");
        return m;
    }

    /// <summary>Compares dotted version numbers; a missing part counts 0.</summary>
    public static int CompareVersions(string a, string b)
    {
        var x = Parts(a) ?? [];
        var y = Parts(b) ?? [];
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    private static int[]? Parts(string version)
    {
        var parts = version.Split('.');
        var numbers = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, null, out numbers[i]))
                return null;
        return numbers;
    }

    /// <summary>Downloads the installer into <paramref name="dir"/> and returns its path. A file
    /// already there whose hash matches is kept. The download goes to a temporary name and takes
    /// its own only once its size and hash match; a mismatch deletes it and throws.</summary>
    public static async Task<string> DownloadVerifiedAsync(HttpClient http, string baseUrl, DriverManifest m,
        string dir, IProgress<int> progress)
    {
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, m.File);
        if (System.IO.File.Exists(path) && await Matches(path, m))
        {
            progress.Report(100);
            return path;
        }

        string tmp = path + ".download";
        try
        {
            using (var response = await http.GetAsync(baseUrl + Uri.EscapeDataString(m.File), HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = System.IO.File.Create(tmp);
                var buffer = new byte[81920];
                long got = 0;
                int n, last = -1;
                while ((n = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n));
                    got += n;
                    int percent = m.Size > 0 ? (int)Math.Min(100, got * 100 / m.Size) : 0;
                    if (percent != last) progress.Report(last = percent);
                }
            }
            if (!await Matches(tmp, m))
                throw new InvalidDataException($"the download of {m.File} does not match the manifest's size and SHA-256");
            System.IO.File.Move(tmp, path, true);
            return path;
        }
        catch
        {
            System.IO.File.Delete(tmp);
            throw;
        }
    }

    private static async Task<bool> Matches(string path, DriverManifest m)
    {
        await using var f = System.IO.File.OpenRead(path);
        if (f.Length != m.Size) return false;
        var hash = await SHA256.HashDataAsync(f);
        return Convert.ToHexString(hash).Equals(m.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
