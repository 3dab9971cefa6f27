namespace Np2900.Core.Capt;

/// <summary>
/// Progress notification of a CAPT print job.
/// </summary>
/// <param name="Phase">Current phase.</param>
/// <param name="PagesSent">Number of pages sent.</param>
/// <param name="PagesDone">Number of pages completed.</param>
/// <param name="Pages">Total number of pages.</param>
/// <param name="Condition">Printer condition, if known.</param>
/// <param name="Bytes">Number of bytes so far.</param>
public sealed record CaptProgress(
    CaptPhase Phase,
    int PagesSent,
    int PagesDone,
    int Pages,
    CaptCondition? Condition,
    long Bytes);

/// <summary>One page of raster data</summary>
/// <param name="Page">Paper size.</param>
/// <param name="Compressed">Compressed raster of <paramref name="Page"/>.</param>
public sealed record CaptPageData(CaptPage Page, byte[] Compressed);
