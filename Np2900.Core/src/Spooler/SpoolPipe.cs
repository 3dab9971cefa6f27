using System.IO.Pipes;
using Np2900.Core.Service;

namespace Np2900.Core.Spooler;

/// <summary>
/// Listens on a printer's named pipe, the local port its Windows queue prints to. One
/// connection carries one document: its bytes go to a temporary file in incoming/, which takes
/// its <c>prefix + time + .pdf</c> name once the document is whole; then Claimed is raised.
/// </summary>
public sealed class SpoolPipe : IDisposable
{
    private readonly string _pipeName;
    private readonly string _incoming;
    private readonly string _prefix;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _nameGate = new();

    public SpoolPipe(string pipeName, string incomingDir, string filePrefix)
    {
        _pipeName = pipeName;
        _incoming = incomingDir;
        _prefix = filePrefix;
    }

    /// <summary>The document's name, asked while the document is arriving.</summary>
    public Func<string?>? DocumentNameProvider { get; set; }

    /// <summary>A whole document is in incoming/: its path and its name, if known.</summary>
    public event Action<string, string?>? Claimed;

    public void Start() => _ = Task.Run(Listen);

    private async Task Listen()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try
            {
                server = new NamedPipeServerStream(_pipeName, PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
            catch (IOException ex)
            {
                Log.Warn($"pipe {_pipeName}: {ex.Message}");
                try { await Task.Delay(1000, _stop.Token); } catch (OperationCanceledException) { return; }
                continue;
            }
            try
            {
                await server.WaitForConnectionAsync(_stop.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException)
            {
                server.Dispose();
                if (ex is IOException) continue;
                return;
            }
            // The next instance listens while this document is read, so the spooler never finds
            // the pipe missing.
            _ = Task.Run(() => Receive(server));
        }
    }

    private async Task Receive(NamedPipeServerStream server)
    {
        Directory.CreateDirectory(_incoming);
        string tmp = Path.Combine(_incoming, $"{_prefix}{Guid.NewGuid():N}.part");
        string? name = null;
        long size = 0;
        try
        {
            using (server)
            await using (var file = File.Create(tmp))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await server.ReadAsync(buffer, _stop.Token)) > 0)
                {
                    // The spooler still prints the job while its bytes arrive, so its name is asked now.
                    if (size == 0) name = AskName();
                    await file.WriteAsync(buffer.AsMemory(0, n), _stop.Token);
                    size += n;
                }
            }
            if (size == 0)
            {
                File.Delete(tmp);
                return;
            }
            string path;
            lock (_nameGate)
            {
                string stem = Path.Combine(_incoming, $"{_prefix}{DateTime.Now:yyyyMMdd-HHmmss-fff}");
                path = stem + ".pdf";
                for (int i = 2; File.Exists(path); i++)
                    path = $"{stem}-{i}.pdf";
                File.Move(tmp, path);
            }
            Log.Info($"pipe {_pipeName}: {size:N0} B \"{name}\" -> {Path.GetFileName(path)}");
            Claimed?.Invoke(path, name);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            Log.Warn($"pipe {_pipeName}: document lost: {ex.Message}");
            try { File.Delete(tmp); } catch (IOException) { }
        }
    }

    private string? AskName()
    {
        try
        {
            return DocumentNameProvider?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Warn($"pipe {_pipeName}: no document name: {ex.Message}");
            return null;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
    }
}
