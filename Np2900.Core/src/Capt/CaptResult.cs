namespace Np2900.Core.Capt;

/// <summary>Final result of CAPT printing.</summary>
/// <param name="Failure">Reason for the failure when the job failed.</param>
public sealed record CaptResult(
    CaptOutcome Outcome,
    CaptFailure Failure,
    int PagesDone,
    int PagesFired,
    byte ServiceUnit,
    long Bytes,
    string Detail);
