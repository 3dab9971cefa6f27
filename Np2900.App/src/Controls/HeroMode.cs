namespace Np2900.App.Controls;

/// <summary>The printer state the status header shows.</summary>
public enum HeroMode
{
    /// <summary>
    /// Values are fixed explicitly, so reordering the members cannot shift any stored or compared
    /// number.
    /// </summary>
    Ready = 0,
    Receiving = 1,
    Printing = 2,
    Waiting = 3,
    Attention = 4,
    Error = 5,
    Offline = 6
}
