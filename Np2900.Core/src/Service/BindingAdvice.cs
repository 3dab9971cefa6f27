namespace Np2900.Core.Service;

/// <summary>What to do about connected printers whose serial no entry carries yet.</summary>
/// <param name="AutoBind">Serial and entry number pairs, given when exactly one such printer is present and an entry is free.</param>
/// <param name="NewPrinters">Serials of connected printers that no entry carries, given when no entry is free.</param>
/// <param name="AskWhich">True when several such printers are present and an entry is free, so it might be any of them: attach none.</param>
public sealed record BindingAdvice(IReadOnlyList<(string Serial, int Number)> AutoBind, IReadOnlyList<string> NewPrinters, bool AskWhich);
