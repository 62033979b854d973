namespace ObbeRo.Core.Printing;

/// <summary>How a printer's jobs leave this machine.</summary>
public enum PrintRoute
{
    /// <summary>The system print queue with the printer's own driver.</summary>
    Legacy,
    /// <summary>ESC/POS bytes over a raw TCP socket to the printer.</summary>
    Socket,
    /// <summary>ESC/POS bytes as a raw job through the printer's queue.</summary>
    SpoolerRaw
}
