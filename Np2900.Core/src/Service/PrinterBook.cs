using System.Text.Json;

namespace Np2900.Core.Service;

/// <summary>Which printer is attached to which queue, and the serial behind it.</summary>
public sealed partial class PrinterBook
{
    readonly string _path;
    readonly object _gate = new();
    List<PrinterEntry> _entries = [];

    public event Action? Changed;

    public PrinterBook(string? path = null)
    {
        _path = path ?? AppPaths.PrintersFile;
        Reload();
    }

    /// <summary>The file loading is deliberately tolerant: a missing or broken table comes back empty.</summary>
    public void Reload()
    {
        List<PrinterEntry>? loaded;
        try
        {
            loaded = File.Exists(_path) ? JsonSerializer.Deserialize<List<PrinterEntry>>(File.ReadAllText(_path), Opts) : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            loaded = [];
        }
        foreach (var e in loaded ?? [])
        {
            // Serials are stored upper-case so that the comparisons in BySerial, Bind and Advise
            // are case-insensitive; a null serial becomes empty, meaning unbound.
            e.Serial = (e.Serial ?? "").ToUpperInvariant();
        }
        lock (_gate)
        {
            // Entries numbered zero or below are dropped on load, and the rest are kept in
            // ascending number order, which NextNumber and Advise rely on.
            _entries = (loaded ?? []).Where(e => e.Number > 0).OrderBy(e => e.Number).ToList();
        }
        Changed?.Invoke();
    }

    public IReadOnlyList<PrinterEntry> All()
    {
        lock (_gate)
        {
            // Callers get copies, so changing a returned entry never alters the table without
            // going through Put, Bind or the other savers.
            return _entries.Select(Copy).ToList();
        }
    }

    static PrinterEntry Copy(PrinterEntry e) => new()
    {
        Number = e.Number, QueueName = e.QueueName, Serial = e.Serial, Added = e.Added,
    };

    public PrinterEntry? ByNumber(int n)
    {
        lock (_gate)
        {
            return _entries.FirstOrDefault(e => e.Number == n) is { } e ? Copy(e) : null;
        }
    }

    public PrinterEntry? BySerial(string serial)
    {
        var s = serial.ToUpperInvariant();
        lock (_gate)
        {
            return _entries.FirstOrDefault(e => e.Serial == s) is { } e ? Copy(e) : null;
        }
    }

    public int NextNumber()
    {
        lock (_gate)
        {
            // Returns the lowest unused positive number, filling gaps: with entries 1, 2 and 4 it
            // gives 3.
            var n = 1;
            while (_entries.Any(e => e.Number == n)) n++;
            return n;
        }
    }

    public void Put(int number, string queueName, string serial = "")
    {
        lock (_gate)
        {
            if (_entries.FirstOrDefault(e => e.Number == number) is not { } e)
            {
                e = new() { Number = number, Added = DateTime.Now };
                _entries.Add(e);
                // Re-sorting after each insert keeps the list in number order, so free[0] in
                // Advise is the lowest-numbered free entry.
                _entries.Sort((a, b) => a.Number.CompareTo(b.Number));
            }
            e.QueueName = queueName;
            // An empty serial keeps whatever serial the entry already had, so Put can rename
            // without unbinding.
            if (serial.Length > 0) e.Serial = serial.ToUpperInvariant();
        }
        Save();
    }

    public void Remove(int number)
    {
        lock (_gate)
        {
            _entries.RemoveAll(e => e.Number == number);
        }
        Save();
    }

    public void Rename(int number, string queueName)
    {
        lock (_gate)
        {
            if (_entries.FirstOrDefault(e => e.Number == number) is not { } entry) return;
            entry.QueueName = queueName;
        }
        Save();
    }

    public void Bind(int number, string serial)
    {
        var s = serial.ToUpperInvariant();
        lock (_gate)
        {
            // A serial may be carried by one entry only, so any other entry holding it is cleared
            // before this one takes it. If the number is absent, nothing changes and nothing is
            // saved.
            if (_entries.FirstOrDefault(e => e.Number == number) is not { } entry) return;
            foreach (var other in _entries.Where(e => e.Serial == s && e.Number != number)) other.Serial = "";
            entry.Serial = s;
        }
        // ByNumber takes the lock again, so it runs outside the block above.
        Log.Info($"printers: \"{ByNumber(number)?.QueueName}\" now prints to {s}");
        Save();
    }

    public void Unbind(int number)
    {
        lock (_gate)
        {
            if (_entries.FirstOrDefault(e => e.Number == number) is not { } entry) return;
            entry.Serial = "";
        }
        Save();
    }

    /// <summary>Connected minus already-bound is the candidate set; a serialless entry soaks up exactly one of it.
    /// Several candidates with a free entry leave the choice to the user; with no free entry they are new printers.</summary>
    public BindingAdvice Advise(IEnumerable<string> connected)
    {
        List<PrinterEntry> entries;
        lock (_gate)
        {
            entries = _entries.Select(Copy).ToList();
        }
        // Blank serials are ignored and duplicates collapse, so two reports of the same printer
        // count as one candidate.
        var unbound = connected.Select(s => s.ToUpperInvariant())
            .Distinct().Where(s => s.Length > 0 && entries.All(e => e.Serial != s)).ToList();
        var free = entries.Where(e => !e.Bound).ToList();
        // Returning before the free check means nothing is advised when every connected printer is
        // already bound.
        if (unbound.Count == 0) return new([], [], false);
        if (free.Count > 0 && unbound.Count == 1)
        {
            // With a single candidate, the lowest-numbered free entry takes it.
            return new([(unbound[0], free[0].Number)], [], false);
        }
        return free.Count > 0
            ? new([], [], true)
            : new([], unbound, false);
    }

    /// <summary>Writes the table through a temporary file moved over it, so a crash leaves the old one.</summary>
    void Save()
    {
        // Written and moved under the lock, so two saves never share the temporary file.
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_entries, Opts));
            File.Move(tmp, _path, true);
        }
        Changed?.Invoke();
    }

    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
