using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
using Np2900.Core.Service;
using Np2900.Core.Update;

namespace Np2900.App.Update;

/// <summary>
/// installer channel. the manifest lives under …/np2900/windows/latest/; we download the verified
/// installer to %TEMP%, run it silently, then quit so that it can replace the exe in place.
/// </summary>
public sealed class SelfUpdater
{
    public enum Phase { Idle, Checking, UpToDate, Pending, Downloading, Installing, Failed, NoRelease, Error, DevBuild }

    public const string InstallDirName = "LANTEBEX NP2900 Driver";   // = what the installer installs to

    static readonly TimeSpan Period = TimeSpan.FromMinutes(2);   // never more than every 2 min, even when something keeps failing
    const string CfgKey = @"Software\LANTEBEX\NP2900Driver";
    const string AttemptsPrefix = "AppInstallAttempts_";

    /// <summary>throwaway location for the installer download. cleared at the start and before every
    /// download, so that neither a download that failed half way nor a parked update ever
    /// fills the disk</summary>
    static string DownloadDir => Path.Combine(Path.GetTempPath(), "np2900-driver-update");

    static void ClearDownloads(string? keep = null)
    {
        try
        {
            if (!Directory.Exists(DownloadDir)) return;
            foreach (var f in Directory.EnumerateFiles(DownloadDir))
                if (keep is null || !string.Equals(Path.GetFileName(f), keep, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(f); }
                    catch (IOException) { }                     // the installer is still running and holds it
                    catch (UnauthorizedAccessException) { }
        }
        catch (Exception e) { Log.Warn("self-update: clearing old downloads: " + e.Message); }
    }

    readonly App _app;
    readonly HttpClient _http;
    readonly DispatcherTimer _timer;
    bool _checking;

    public Phase Status { get; private set; } = Phase.Idle;
    public string Error { get; private set; } = "";
    public DriverManifest? Manifest { get; private set; }
    public int Percent { get; private set; }
    public DateTime? LastCheck { get; private set; }
    public bool Updating { get; private set; }
    public event Action? Changed;

    public static string CurrentVersion =>
        typeof(SelfUpdater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>where the installer puts the driver (%LOCALAPPDATA%, user installs only)</summary>
    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallDirName);

    /// <summary>true only when running from where the installer put us – the copy that may update itself</summary>
    public static bool IsInstalledCopy =>
        string.Equals(Path.GetFullPath(Path.GetDirectoryName(Environment.ProcessPath) ?? "").TrimEnd('\\'),
                      Path.GetFullPath(InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    static string BaseUrl
    {
        get
        {
            // env override for testing
            var o = Environment.GetEnvironmentVariable("NP2900_UPDATE_URL");
            if (!string.IsNullOrWhiteSpace(o))
                return o.EndsWith('/') ? o : o + "/";
            return "https://updates.example/np2900/windows/latest/";
        }
    }

    public SelfUpdater(App app)
    {
        _app = app;
        _http = Np2900.Core.Update.Net.Client(TimeSpan.FromSeconds(30));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"LANTEBEX-NP2900-Driver/{CurrentVersion}");
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };   // first check soon after start
        // Period is set on the first tick so only the first check comes after 20 s; every later
        // tick waits the full 2 minutes, so a check that keeps failing is never retried faster.
        _timer.Tick += async (_, _) => { _timer.Interval = Period; await CheckAsync(); };
    }

    /// <summary>called once the service is up</summary>
    public void Start()
    {
        if (!IsInstalledCopy)
        {
            // a copy that was not installed never replaces itself
            Status = Phase.DevBuild;
            Log.Info($"self-update: off (running from {Path.GetDirectoryName(Environment.ProcessPath)}, not from {InstallDir})");
            Changed?.Invoke(); return;
        }
        ClearDownloads();          // own process, no installer running yet – stale halves go
        _timer.Start();
    }

    /// <summary>called when the window opens – a job that kept us is long done by then</summary>
    public void OnWindowShown() { if (IsInstalledCopy) _ = Gate(); }

    /// <summary>check now (the "Check now" button) – fetch + gate</summary>
    public async Task CheckAsync()
    {
        // A check already running, an install under way, or a copy that is not installed all
        // return without touching Status, so a second "Check now" click cannot start a parallel
        // fetch.
        if (_checking || Updating || !IsInstalledCopy) return;
        _checking = true;
        try
        {
            DriverManifest v;
            try
            {
                // Status shows Checking only on the first fetch; once a manifest is known, a
                // background re-check keeps showing Pending or UpToDate instead of flickering.
                if (Manifest is null) { Status = Phase.Checking; Changed?.Invoke(); }
                v = await DriverManifest.FetchVerifiedAsync(_http, BaseUrl);
                Manifest = v; LastCheck = DateTime.Now; Error = "";
                Status = DriverManifest.CompareVersions(v.Version, CurrentVersion) > 0 ? Phase.Pending : Phase.UpToDate;
            }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 on the manifest means nothing is published, not a failure: the old
                // manifest is dropped so Gate has nothing to install and Error stays empty.
                LastCheck = DateTime.Now; Manifest = null; Status = Phase.NoRelease; Error = "";
            }
            catch (Exception e)
            {
                LastCheck = DateTime.Now; Status = Phase.Error; Error = e.Message;
                Log.Warn("self-update: check failed: " + e.Message);
            }
        }
        finally { _checking = false; }
        Changed?.Invoke();
        // Gate runs after every check, including failed ones, so a manifest fetched earlier can
        // still be installed once the service goes idle.
        await Gate();
    }

    /// <summary>install when nothing is printing and no dialog is open</summary>
    async Task Gate()
    {
        var m = Manifest;
        if (Updating || m is null || DriverManifest.CompareVersions(m.Version, CurrentVersion) <= 0) return;
        // The counter is bumped just before the installer starts and never reset here; if the same
        // version is still newer after two starts, it is marked Failed and only Retry can run it
        // again.
        if (GetAttempts(m.Version) >= 2)
        {
            // two installs that did not take – never retry the same version more automatically
            if (Status != Phase.Failed) Log.Warn($"self-update: v{m.Version} installed twice without taking - not trying again");
            Status = Phase.Failed; Error = "v" + m.Version; Changed?.Invoke(); return;
        }
        // Nothing is downloaded while a job prints or a dialog is open; the next timer tick or
        // OnWindowShown calls Gate again.
        if (!_app.Service.IsIdle || _app.InDialog) return;
        await RunAsync(m);
    }

    public void Retry() { if (Manifest is not null && !Updating) _ = RunAsync(Manifest); }

    async Task RunAsync(DriverManifest m)
    {
        if (DriverManifest.CompareVersions(m.Version, CurrentVersion) <= 0) return;
        Updating = true;
        Status = Phase.Downloading; Percent = 0; Error = "";
        Changed?.Invoke();
        var paused = false;
        try
        {
            Log.Info($"self-update: v{CurrentVersion} -> v{m.Version}, downloading {m.File}");
            // The file for this version is kept so a download that finished earlier but was parked
            // is not deleted; every other file goes before the new download takes disk space.
            ClearDownloads(keep: m.File);      // the previous cut is worthless once a newer one is out; free the room first
            var progress = new Progress<int>(p => { Percent = Math.Clamp(p, 0, 100); Changed?.Invoke(); });
            var setup = await DriverManifest.DownloadVerifiedAsync(_http, BaseUrl, m, DownloadDir, progress);

            // park the intake (already-spooled docs keep coming), then wait out an in-flight job
            _app.Service.PauseIntake(); paused = true;
            // Waits at most 30 × 100 ms = 3 s for the running job to finish; intake is already
            // paused so no new job can start meanwhile.
            for (var i = 0; i < 30 && !_app.Service.IsIdle; i++) await Task.Delay(100);
            if (!_app.Service.IsIdle || _app.InDialog)
            {
                Log.Info("self-update: a job or an open dialog - installing later");
                _app.Service.ResumeIntake(); paused = false;
                // Backing off resumes intake and leaves the attempts counter alone, so a deferred
                // install does not count against the limit of two.
                Updating = false; Status = Phase.Pending; Changed?.Invoke();
                return;
            }

            Status = Phase.Installing; Changed?.Invoke();
            // Counted before Process.Start so an installer that starts but does not replace the
            // exe still uses up an attempt.
            SetAttempts(m.Version, GetAttempts(m.Version) + 1);

            var inTray = !_app.WindowVisible;
            // A driver hidden in the tray is restarted with --tray by the installer, so an update
            // never pops up a window the user did not have open.
            var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART" + (inTray ? " /ARGS=--tray" : "");
            Log.Info($"self-update: starting installer {setup} {args}");
            Process.Start(new ProcessStartInfo(setup, args) { UseShellExecute = true });
            // Quitting frees the exe for the installer to overwrite; the short delay lets the
            // installer process come up before this one exits.
            await Task.Delay(400);             // installer is up before we go
            _app.Quit();
        }
        catch (Exception e)
        {
            Log.Warn("self-update: failed: " + e.Message);
            // Intake is resumed only when this run paused it, so a download that fails before the
            // pause does not resume intake twice.
            if (paused) _app.Service.ResumeIntake();
            Updating = false; Status = Phase.Error; Error = e.Message;
            Changed?.Invoke();
        }
    }

    static int GetAttempts(string version)
    {
        // A missing key, a value of another type, or a registry error all read as 0 attempts.
        try { using var k = Registry.CurrentUser.OpenSubKey(CfgKey); return k?.GetValue(AttemptsPrefix + version) is int i ? i : 0; }
        catch { return 0; }
    }

    static void SetAttempts(string version, int n)
    {
        try { using var k = Registry.CurrentUser.CreateSubKey(CfgKey); k.SetValue(AttemptsPrefix + version, n, RegistryValueKind.DWord); }
        catch (Exception e) { Log.Warn("self-update: attempts counter: " + e.Message); }
    }
}
