namespace Np2900.Core.Capt;

/// <summary>
/// Printer status snapshot: the status and its short status block.
/// </summary>
public sealed record CaptSnapshot(CaptStatus Status, byte[] Short)
{
    /// <summary>Printer condition derived from the status.</summary>
    public CaptCondition Condition => Status.Condition(Short);
}
