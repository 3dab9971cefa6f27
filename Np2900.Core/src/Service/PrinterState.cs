/*
 * Turns a printer entry, its connection flag, the latest device read and the print service's live
 * job into a hero kind with title and hint text keys. The checks run in a fixed priority: the live
 * job's state decides first, then whether an entry exists and is bound, then the connection, then
 * the busy flag, and last the read's condition. Every result carries the live job along, even when
 * something else decided the outcome.
 */
using Np2900.Core.Capt;

namespace Np2900.Core.Service;

/// <summary>What the hero and the tile say: the live job wins, then binding and connection, then the device read.</summary>
public sealed record PrinterState(HeroKind Kind, string TitleKey, string? HintKey, JobRecord? Live)
{
    public static PrinterState Of(PrinterEntry? entry, bool connected, PrinterLook? look, JobRecord? live)
    {
        // The print service's view of this printer's own job, when there is one.
        if (live is not null) switch (live.State)
        {
            case JobState.Held:
                // A held job's key picks the message, and any other key reads as warm-up. For the
                // four attention keys, the hint is derived from the title: "state.jam" drops its
                // six-character "state." prefix and becomes "hint.jam".
                return live.StateKey switch
                {
                    "state.service" => new(HeroKind.Error, "state.service", "hint.service", live),
                    "state.paper" or "state.jam" or "state.door" or "state.toner" => new(HeroKind.Attention, live.StateKey, "hint." + live.StateKey["state.".Length..], live),
                    // Paused: the queue's own pause.
                    "state.paused" => new(HeroKind.Waiting, "state.paused", null, live),
                    _ => new(HeroKind.Waiting, "state.warmup", "hint.warmup", live),
                };
            case JobState.Printing: return new(HeroKind.Printing, "state.printing", null, live);
            // Rendering and Sending both show as receiving, because the job has not yet reached
            // the printing stage.
            case JobState.Rendering:
            case JobState.Sending: return new(HeroKind.Receiving, "state.receiving", null, live);
            // A queued job whose key matches none of these cases leaves the switch. So does any
            // other job state. Such a job is then judged by the binding, connection and read
            // checks below, just as if there were no job.
            case JobState.Queued when live.StateKey == "state.unplugged":
                return new(HeroKind.Offline, "state.unplugged", "hint.unplugged", live);
            case JobState.Queued when live.StateKey == "state.unbound":
                return new(HeroKind.Offline, "state.unbound", "hint.unbound", live);
            case JobState.Queued when live.StateKey == "state.busy":
                return new(HeroKind.Waiting, "state.busy", "hint.busy", live);
            case JobState.Queued when live.StateKey is "state.paper" or "state.jam" or "state.door" or "state.toner":
                return new(HeroKind.Attention, live.StateKey, "hint." + live.StateKey["state.".Length..], live);
            case JobState.Queued when live.StateKey == "state.service":
                return new(HeroKind.Error, "state.service", "hint.service", live);
            case JobState.Queued when live.StateKey == "state.warmup":
                return new(HeroKind.Waiting, "state.warmup", "hint.warmup", live);
        }
        if (entry is null || !entry.Bound)
        {
            // With no entry or an unbound one, the connection only chooses which offline message
            // appears: unbound when plugged in, unplugged otherwise.
            return new(HeroKind.Offline, connected ? "state.unbound" : "state.unplugged",
                connected ? "hint.unbound" : "hint.unplugged", live);
        }
        if (!connected) return new(HeroKind.Offline, "state.unplugged", "hint.unplugged", live);
        // "Busy", not "Ready": another process is holding the port, so the read came back empty.
        if (look is not null && look.Busy) return new(HeroKind.Waiting, "state.busy", "hint.busy", live);
        // A missing read, or a condition not listed here, ends in Ready.
        return (look?.Condition) switch
        {
            CaptCondition.PaperOut => new(HeroKind.Attention, "state.paper", "hint.paper", live),
            CaptCondition.Jam => new(HeroKind.Attention, "state.jam", "hint.jam", live),
            CaptCondition.CoverOpen => new(HeroKind.Attention, "state.door", "hint.door", live),
            CaptCondition.NoCartridge => new(HeroKind.Attention, "state.toner", "hint.toner", live),
            CaptCondition.ServiceError => new(HeroKind.Error, "state.service", "hint.service", live),
            CaptCondition.WaitingInit or CaptCondition.Warming or CaptCondition.PaperReloaded or CaptCondition.Cleaning =>
                new(HeroKind.Waiting, "state.warmup", "hint.warmup", live),
            CaptCondition.Paused => new(HeroKind.Waiting, "state.paused", null, live),
            CaptCondition.Printing or CaptCondition.Finishing =>
                new(HeroKind.Printing, "state.printing", null, live),
            _ => new(HeroKind.Ready, "hero.ready", null, live),
        };
    }
}
