using System;

namespace ObbeRo.Mac.Browser;

/// <summary>
/// Collects every thirty seconds instead of waiting for the runtime to decide
/// it must.
/// </summary>
internal static class RendererMemory
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(30);
    private static System.Threading.Timer? timer;

    public static void Start()
    {
        // The first collection runs thirty seconds after Start; calling Start again replaces the
        // timer field, and the old timer is not disposed.
        timer = new System.Threading.Timer(
            _ =>
            {
                GC.Collect();
                // Finalizers run between the two collections so objects they release are reclaimed
                // by the second.
                GC.WaitForPendingFinalizers();
                GC.Collect();
            },
            null,
            Every,
            Every);
    }
}
