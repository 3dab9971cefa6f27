/*
 * Tests the driver update flow against an in-memory HTTP handler. FetchVerifiedAsync reads and
 * checks manifest.json under Base, and DownloadVerifiedAsync then fetches the named installer into
 * a folder and checks it against that manifest. Channel builds a consistent channel whose manifest
 * hash and size come from Installer. Each refusal test changes one field.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Np2900.Core.Update;
using Xunit;

namespace Np2900.Tests;

public class DriverManifestTests
{
    /// <summary>
    /// Ends in a slash because the handler matches the exact string of Base plus a file name; a
    /// request for any other URL gets a 404.
    /// </summary>
    private const string Base = "http://updates.test/np2900/windows/latest/";

    /// <summary>Serves fixed files by URL and counts the requests.</summary>
    private sealed class Files : HttpMessageHandler
    {
        public readonly Dictionary<string, byte[]> ByUrl = new();
        /// <summary>
        /// Records every request URL in order, so a test can prove that a second download made no
        /// request at all.
        /// </summary>
        public readonly List<string> Asked = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!.ToString();
            Asked.Add(url);
            // An unknown URL answers 404 instead of throwing. This is what lets a missing manifest
            // surface as an HttpRequestException whose StatusCode is NotFound.
            return Task.FromResult(ByUrl.TryGetValue(url, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private static readonly byte[] Installer = Encoding.ASCII.GetBytes(new string('x', 200_000));

    private static Files Channel(string version = "1.4.2", string file = "np2900-setup.exe", string? sha = null)
    {
        var files = new Files();
        // The default hash is the uppercase hex of the served installer, so a manifest built
        // without a sha matches the 200,000 bytes served.
        sha ??= Convert.ToHexString(SHA256.HashData(Installer));
        // Backslashes are doubled for JSON, so a file sub\setup.exe is written as sub\\setup.exe
        // and parses back to one backslash. The size field is Installer.Length, which is 200000.
        files.ByUrl[Base + "manifest.json"] = Encoding.UTF8.GetBytes(
            $"{{\"version\":\"{version}\",\"file\":\"{file.Replace("\\", "\\\\")}\",\"sha256\":\"{sha}\",\"size\":{Installer.Length}}}");
        files.ByUrl[Base + file] = Installer;
        return files;
    }

    [Fact]
    public async Task A_good_installer_is_downloaded_once_and_kept()
    {
        var files = Channel();
        var http = new HttpClient(files);
        var dir = Directory.CreateTempSubdirectory("np2900-upd").FullName;
        var m = await DriverManifest.FetchVerifiedAsync(http, Base);
        Assert.Equal("1.4.2", m.Version);

        var percents = new List<int>();
        var path = await DriverManifest.DownloadVerifiedAsync(http, Base, m, dir, new SyncProgress(percents.Add));
        Assert.Equal(Path.Combine(dir, "np2900-setup.exe"), path);
        Assert.Equal(Installer, File.ReadAllBytes(path));
        Assert.Equal(100, percents[^1]);
        Assert.Single(Directory.GetFiles(dir));

        // The second call must return the same path without any new request, so an installer
        // already in place is reused.
        int asked = files.Asked.Count;
        Assert.Equal(path, await DriverManifest.DownloadVerifiedAsync(http, Base, m, dir, new SyncProgress(_ => { })));
        Assert.Equal(asked, files.Asked.Count);
    }

    [Fact]
    public async Task A_bad_hash_leaves_no_file_and_a_missing_manifest_is_a_404()
    {
        var dir = Directory.CreateTempSubdirectory("np2900-upd").FullName;
        var http = new HttpClient(Channel(sha: new string('0', 64)));
        var m = await DriverManifest.FetchVerifiedAsync(http, Base);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            DriverManifest.DownloadVerifiedAsync(http, Base, m, dir, new SyncProgress(_ => { })));
        Assert.Empty(Directory.GetFiles(dir));

        var none = await Assert.ThrowsAsync<HttpRequestException>(() =>
            DriverManifest.FetchVerifiedAsync(new HttpClient(new Files()), Base));
        Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);
    }

    [Theory]
    [InlineData("1.x", "setup.exe", null)]
    [InlineData("1.4", "../setup.exe", null)]
    [InlineData("1.4", "sub\\setup.exe", null)]
    [InlineData("1.4", "setup.exe", "abc123")]
    public async Task A_manifest_with_a_bad_version_file_or_hash_is_refused(string version, string file, string? sha)
    {
        var http = new HttpClient(Channel(version, file, sha));
        await Assert.ThrowsAsync<InvalidDataException>(() => DriverManifest.FetchVerifiedAsync(http, Base));
    }

    [Fact]
    public void Versions_compare_by_number_with_missing_parts_zero()
    {
        Assert.True(DriverManifest.CompareVersions("1.10", "1.9.9") > 0);
        Assert.Equal(0, DriverManifest.CompareVersions("1.2", "1.2.0"));
        Assert.True(DriverManifest.CompareVersions("1.2", "1.2.1") < 0);
    }

    /// <summary>
    /// Progress&lt;T&gt; posts reports through the synchronization context or the thread pool, so
    /// the list could still be short when the await returns. This class calls the action on the
    /// reporting thread instead.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
