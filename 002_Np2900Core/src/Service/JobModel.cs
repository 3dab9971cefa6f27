using System.Text.Json.Serialization;

namespace Np2900.Core.Service;

public enum HeroKind { Ready, Receiving, Printing, Waiting, Attention, Error, Offline }

/// <summary>
/// Values follow declaration order, so reordering changes any stored numbers.
/// </summary>
public enum JobState { Queued, Rendering, Sending, Printing, Held, Printed, Failed, Canceled }

public enum NoticeKind
{
    Printed,
    Failed,
    NeedsHand,
    NewPrinter
}

public enum NoticeState { None, Open, Resolved }
