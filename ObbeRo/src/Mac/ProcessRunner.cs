using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace ObbeRo.Mac;

/// <summary>
/// Runs a tool to completion and captures its output. On macOS, .NET's own child-exit tracking can
/// be replaced, so the exit code is read through libc when that happens.
/// </summary>
internal static class ProcessRunner
{
    internal sealed class Result
    {
        public int ExitCode { get; init; }
        public string Output { get; init; } = string.Empty;
        public string Error { get; init; } = string.Empty;

        public bool Succeeded => ExitCode == 0;
    }

    /// <param name="input">Piped to stdin when provided; otherwise stdin receives nothing.
    /// Nothing needs an interactive terminal and silence never stalls a wait.</param>
    public static Result Run(string tool, string[] arguments, byte[]? input = null, int timeoutMs = 15000)
    {
        ProcessStartInfo start = new(tool)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        // Each argument goes to the tool as it is, without shell quoting or splitting.
        foreach (string argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        // Callers parse the tool's output, so it is kept in the C locale.
        start.Environment["LC_ALL"] = "C";

        using Process process = Process.Start(start)
            ?? throw new InvalidOperationException($"{tool} could not be started.");

        // After Process.Start, not before: .NET installs its own SIGCHLD handler on the first
        // child it starts.
        NoteDotNetHandler();

        // Both pipes are drained before stdin is written. Otherwise a tool that fills a pipe while
        // we write could block both sides.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();

        // Disposing the stream closes stdin, so the tool sees end of input even when no input was
        // given.
        try
        {
            using Stream source = process.StandardInput.BaseStream;
            if (input is not null)
            {
                source.Write(input, 0, input.Length);
            }
        }
        catch (IOException)
        {
            // The tool went away before reading everything; its own output and exit code below
            // say what happened.
        }

        // The timeout covers both pipes reaching end of stream, not the process exit itself.
        if (!Task.WaitAll([output, error], timeoutMs))
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
                // Already gone.
            }
            // Integer division: 15000 ms reads as 15 seconds.
            throw new TimeoutException($"{Path.GetFileName(tool)} did not finish within {timeoutMs / 1000} seconds.");
        }

        return new Result
        {
            ExitCode = ExitCodeOf(process),
            Output = output.Result,
            Error = error.Result
        };
    }

    private static readonly object handlerGate = new();
    private static nint dotNetChildHandler;

    /// <summary>Records .NET's own SIGCHLD handler once, after the first child has started.</summary>
    private static void NoteDotNetHandler()
    {
        lock (handlerGate)
        {
            // The first handler seen is kept. Zero means nothing has been recorded yet, so the
            // next call tries again.
            dotNetChildHandler = dotNetChildHandler == nint.Zero ? CurrentChildHandler() : dotNetChildHandler;
        }
    }

    /// <summary>The exit code, from .NET while its own SIGCHLD handler stands, otherwise from
    /// waitpid.</summary>
    private static int ExitCodeOf(Process process)
    {
        // Only meaningful while .NET's own SIGCHLD handler still stands.
        if (CurrentChildHandler() == dotNetChildHandler && process.WaitForExit(5000))
        {
            return process.ExitCode;
        }

        int reaped, status;
        do
        {
            // An interrupted wait collects nothing and must be told to try again.
            reaped = waitpid(process.Id, out status, 0);
        } while (reaped == -1 && Marshal.GetLastWin32Error() == 4 /* EINTR */);

        // Anything other than our own pid, such as -1, gives -1.
        if (reaped != process.Id)
        {
            return -1;
        }

        // A non-zero value in the low seven bits is the signal that killed the tool, reported
        // shell-style: SIGKILL (9) gives 137. Otherwise the exit code sits in bits 8–15, so status
        // 0x0100 gives 1.
        return (status & 0x7f) != 0 ? 128 + (status & 0x7f) : (status >> 8) & 0xff;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SigAction
    {
        public nint Handler;
        public uint Mask;
        public int Flags;
    }

    /// <summary>
    /// This is the macOS number for SIGCHLD.
    /// </summary>
    private const int SIGCHLD = 20;

    // What the next child to die will call, without touching it.
    [SuppressMessage("Interoperability", "SYSLIB1054", Justification = "Plain libc call with blittable arguments.")]
    [DllImport("libc", SetLastError = true)]
    private static extern int sigaction(int signal, nint action, out SigAction oldAction);

    [SuppressMessage("Interoperability", "SYSLIB1054", Justification = "Plain libc call with blittable arguments.")]
    [DllImport("libc", SetLastError = true)]
    private static extern int waitpid(int pid, out int status, int options);

    private static nint CurrentChildHandler()
    {
        // A null new action only reads the handler. Both a failed call and the default handler
        // give zero.
        return sigaction(SIGCHLD, nint.Zero, out SigAction current) == 0 ? current.Handler : nint.Zero;
    }
}
