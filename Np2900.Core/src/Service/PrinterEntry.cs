namespace Np2900.Core.Service;

/// <summary>
/// One printer the user has named: a stable ordinal, a serial once it is
/// bound, and the share name it prints under.
/// </summary>
public sealed class PrinterEntry
{
    public int Number { get; set; }
    public DateTime Added { get; set; }
    public string QueueName { get; set; } = "";
    public string Serial { get; set; } = "";
    /// <summary>
    /// An entry counts as bound as soon as Serial is non-empty; no check on the serial's form is
    /// made here.
    /// </summary>
    public bool Bound => Serial.Length > 0;
}
