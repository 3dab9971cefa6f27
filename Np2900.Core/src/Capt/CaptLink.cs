/*
 * Declares the enums for printer condition, failure reason, job outcome, phase and paper kind, and
 * the raw packet link with its own clock and wait.
 */
namespace Np2900.Core.Capt;

public enum CaptCondition
{
    Ready, Printing, Finishing, WaitingInit, Warming, Paused, PaperOut, PaperReloaded,
    Jam, CoverOpen, NoCartridge, Cleaning, ServiceError
}

public enum CaptFailure
{
    None,
    NeverReady,
    NotUnlocked,
    StoppedMoving,
    HeldTooLong,
    PageTooLarge,
    PageUnavailable
}

public enum CaptOutcome { Printed, Canceled, Failed, ServiceError, LinkLost }
public enum CaptPhase { Waiting, Sending, Printing, Held }

// A raw packet stream to the printer.
public interface ICaptLink : IDisposable
{
    void Send(ReadOnlySpan<byte> packet);
    byte[] Receive(int max, TimeSpan timeout);
    void Wait(TimeSpan time);
    DateTime Now { get; }
}

/// <summary>
/// Derives from IOException, so handlers catching IOException also catch link errors.
/// </summary>
public sealed class CaptLinkException(string message) : IOException(message);
public enum PaperKind { A4, A5, B5, Letter, Legal }
