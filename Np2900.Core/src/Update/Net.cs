namespace Np2900.Core.Update;

/// <summary>HTTP for the update channel.</summary>
public static class Net
{
    /// <summary>A client whose requests give up after <paramref name="timeout"/>.</summary>
    public static HttpClient Client(TimeSpan timeout) => new() { Timeout = timeout };
}
