/*
 * Checks that a SpoolPipe listening on a named pipe saves the bytes a client writes as a file in
 * the given directory, named with the prefix and ending in .pdf. It also checks that the file is
 * reported through Claimed with the name from DocumentNameProvider. A connection that writes
 * nothing comes first, and the test ends by waiting until the directory holds the document alone.
 */
using System.IO.Pipes;
using Np2900.Core.Spooler;
using Xunit;

namespace Np2900.Tests;

public class SpoolPipeTests
{
    [Fact]
    public async Task A_document_on_the_pipe_lands_in_incoming_and_an_empty_connection_leaves_nothing()
    {
        var dir = Directory.CreateTempSubdirectory("np2900-pipe").FullName;
        // The random eight-character suffix keeps this pipe name apart from any other listener
        // running at the same time.
        var name = "np2900-test-" + Guid.NewGuid().ToString("N")[..8];
        var claimed = new TaskCompletionSource<(string Path, string? Name)>();
        using var pipe = new SpoolPipe(name, dir, "p3-") { DocumentNameProvider = () => "Quarterly report" };
        // TrySetResult, unlike SetResult, does not throw if Claimed is raised again after the
        // first result.
        pipe.Claimed += (path, doc) => claimed.TrySetResult((path, doc));
        pipe.Start();

        using (var empty = new NamedPipeClientStream(".", name, PipeDirection.Out))
            await empty.ConnectAsync(5000);

        // An A4 page in points (595.28 x 841.89) with no box.
        var bytes = TestPdf.Make((595.28, 841.89, null));
        using (var client = new NamedPipeClientStream(".", name, PipeDirection.Out))
        {
            await client.ConnectAsync(5000);
            await client.WriteAsync(bytes);
        }

        // WaitAsync makes a claim that never arrives fail after ten seconds instead of hanging the
        // test.
        var (file, docName) = await claimed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Quarterly report", docName);
        Assert.Equal(dir, Path.GetDirectoryName(file));
        Assert.StartsWith("p3-", Path.GetFileName(file));
        Assert.EndsWith(".pdf", file);
        // The saved file must match the written bytes exactly.
        Assert.Equal(bytes, File.ReadAllBytes(file));
        // the empty connection is handled on its own: its .part goes when it is seen to be empty
        ServiceRig.Until(() => Directory.GetFiles(dir).SequenceEqual([file]), "only the document in incoming/");
    }
}
