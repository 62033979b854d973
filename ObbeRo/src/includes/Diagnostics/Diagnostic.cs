using System;
using ObbeRo.Core.Printing;

namespace ObbeRo.includes.Diagnostics
{
    /// <summary>
    /// Notes a problem that has no window to show it in, in the diagnostics log that receipt
    /// printing also writes.
    /// </summary>
    static class Diagnostic
    {
        internal static void Note(string area, string detail)
        {
            ReceiptFileDestination.AppendDiagnostic($"{DateTime.Now:s} | {area} | {detail}");
        }
    }
}
