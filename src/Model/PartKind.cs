namespace PcbTrace.Model;

/// <summary>
/// What a part is, as far as drawing it is concerned.
/// </summary>
public enum PartKind
{
    /// <summary>An integrated circuit or module.</summary>
    IC,

    /// <summary>A resistor.</summary>
    Resistor,

    /// <summary>A capacitor.</summary>
    Capacitor,

    /// <summary>A diode.</summary>
    Diode,

    /// <summary>An inductor.</summary>
    Inductor,

    /// <summary>A crystal.</summary>
    Crystal,

    /// <summary>A transistor.</summary>
    Transistor,

    /// <summary>A voltage regulator.</summary>
    Regulator,

    /// <summary>A network of resistors in one package.</summary>
    ResistorNetwork,

    /// <summary>A connector.</summary>
    Connector,

    /// <summary>An edge connector.</summary>
    EdgeConnector,

    /// <summary>A part of no kind the others describe.</summary>
    Other,
}

/// <summary>Which face of the board a part or a layer is on.</summary>
public enum Side
{
    /// <summary>
    /// Top is the default value of a Side that was never set.
    /// </summary>
    Top,
    Bottom,
}

/// <summary>
/// What a piece of copper is drawn as.
/// </summary>
public enum CopperColour
{
    /// <summary>Copper.</summary>
    Copper,

    /// <summary>Tin.</summary>
    Tin,

    /// <summary>The board itself.</summary>
    Board,
}
