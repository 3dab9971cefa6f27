using System.Text.Json.Serialization;

namespace Np2900.Core.Service;

public enum HeroKind { Ready, Receiving, Printing, Waiting, Attention, Error, Offline }

/// <summary>
/// Values follow declaration order, so reordering changes any stored numbers.
/// </summary>
public enum JobState { Queued, Rendering, Sending, Printing, Held, Printed, Failed, Canceled }

public enum NoticeState { None, Open, Resolved }

/// <summary>One print job as the job store keeps it.</summary>
public sealed class JobRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The PDF being printed: in incoming/ until it has printed, then in done/.</summary>
    public string File { get; set; } = "";
    public DateTime Created { get; set; }
    public DateTime? Finished { get; set; }
    public JobState State { get; set; }
    /// <summary>Number of the Windows printer the job was sent to.</summary>
    public int Printer { get; set; }
    public string PrinterSerial { get; set; } = "";
    public int Pages { get; set; }
    public int PagesPrinted { get; set; }
    /// <summary>Pages sent in this printing, counted from <see cref="StartAt"/>.</summary>
    public int PagesSent { get; set; }
    /// <summary>First page (0-based) of this printing.</summary>
    public int StartAt { get; set; }
    public int Attempts { get; set; }
    /// <summary>A page was not a known paper size.</summary>
    public bool OtherSize { get; set; }
    /// <summary>What the printer is doing with the job now (state.paper…), empty when nothing.</summary>
    public string StateKey { get; set; } = "";
    /// <summary>How the job ended (job.printed…).</summary>
    public string MessageKey { get; set; } = "";
    public string Message { get; set; } = "";

    [JsonIgnore]
    public bool IsTerminal => State is JobState.Printed or JobState.Failed or JobState.Canceled;

    [JsonIgnore]
    public bool CanPrintAgain => IsTerminal && System.IO.File.Exists(File);

    [JsonIgnore]
    public bool CanContinue => CanPrintAgain && State != JobState.Printed && PagesPrinted < Pages;
}
