using System.Text.Json;

namespace Np2900.Core.Service;

/// <summary>
/// Append-only JSONL persistence for <see cref="JobRecord"/>: each Update writes
/// the full record as a new line; on load, the last line per Id wins. Compacts
/// on load when the file has grown past 4× the history cap.
/// </summary>
public sealed class JobStore
{
    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;
    public int MaxHistory { get; }

    public JobStore(string path, int maxHistory = 200)
    {
        _path = path;
        MaxHistory = maxHistory;
        Load();
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, JobRecord> _jobs = new();

    private void Load()
    {
        lock (_gate)
        {
            _jobs.Clear();
            if (!File.Exists(_path))
                return;
            int lines = 0;
            foreach (var line in File.ReadLines(_path))
            {
                lines++;
                if (line.Length == 0)
                    continue;
                try
                {
                    var rec = JsonSerializer.Deserialize<JobRecord>(line, Opts);
                    if (rec is not null && rec.Id.Length > 0)
                        _jobs[rec.Id] = rec; // last line per id wins
                }
                catch (JsonException) { /* torn last line */ }
            }
            // Every line counts toward the threshold, including blank and unparsable ones. With
            // the default cap of 200, more than 800 lines triggers a compaction.
            if (lines > MaxHistory * 4)
                Compact();
        }
    }

    /// <summary>Keep the newest <see cref="MaxHistory"/> jobs, rewrite the file.</summary>
    private void Compact()
    {
        // Only the newest MaxHistory by Created survive, unfinished or not. A job dropped here
        // also disappears from Unfinished after the next load.
        var keep = _jobs.Values.OrderByDescending(j => j.Created).Take(MaxHistory).ToList();
        _jobs.Clear();
        foreach (var j in keep)
            _jobs[j.Id] = j;
        // The file is written beside the original and moved over it, so a crash mid-write leaves
        // the old file intact rather than a half-written one.
        var tmp = _path + ".tmp";
        File.WriteAllLines(
            tmp,
            keep.OrderBy(j => j.Created).Select(j => JsonSerializer.Serialize(j, Opts)));
        File.Move(tmp, _path, true);
    }

    public JobRecord Create(string name, string file, int printer)
    {
        var rec = new JobRecord
        {
            Id =
                DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")
                + "-"
                + Guid.NewGuid().ToString("N")[..6],
            Name = name,
            File = file,
            Created = DateTime.Now,
            State = JobState.Queued,
            Printer = printer,
        };
        Update(rec);
        return rec;
    }

    /// <summary>Index in memory and append to the file. Raises Changed.</summary>
    public void Update(JobRecord r)
    {
        lock (_gate)
        {
            _jobs[r.Id] = r;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Every call appends the full record rather than a delta, so the file grows by one
                // line per Update until the next load compacts it.
                File.AppendAllText(_path, JsonSerializer.Serialize(r, Opts) + "\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed write still leaves the record updated in memory, so the in-memory state
                // and the file can disagree until the next successful append.
                Log.Warn($"jobs: not saved: {ex.Message}");
            }
        }
        // This is raised outside the lock, so a handler can call back into this store without
        // deadlocking.
        Changed?.Invoke(r);
    }

    /// <summary>All jobs, newest first.</summary>
    public IReadOnlyList<JobRecord> All()
    {
        lock (_gate)
            return _jobs.Values.OrderByDescending(j => j.Created).ToList();
    }

    /// <summary>Non-terminal jobs, oldest first.</summary>
    public IReadOnlyList<JobRecord> Unfinished()
    {
        lock (_gate)
            return _jobs.Values.Where(j => !j.IsTerminal).OrderBy(j => j.Created).ToList();
    }

    public JobRecord? Get(string id)
    {
        lock (_gate)
            return _jobs.TryGetValue(id, out var r) ? r : null;
    }

    /// <summary>Jobs and pages for one printer, created today.</summary>
    public (int jobs, int pages) Today(int printer)
    {
        lock (_gate)
        {
            var today = _jobs.Values
                .Where(j => j.Printer == printer && j.Created.Date == DateTime.Today)
                .ToList();
            return (today.Count, today.Sum(j => j.PagesPrinted));
        }
    }

    public event Action<JobRecord>? Changed;
}
