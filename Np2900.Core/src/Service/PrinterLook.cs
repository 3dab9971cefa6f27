using Np2900.Core.Capt;

namespace Np2900.Core.Service;

/// <summary>What one device read said: whether the printer answered, its reported condition, whether the port
/// was busy, and when.</summary>
public sealed record PrinterLook(string Serial, bool Present, CaptCondition? Condition, bool Busy, DateTime At);
