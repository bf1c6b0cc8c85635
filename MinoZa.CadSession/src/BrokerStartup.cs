using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;

namespace MinoZa.CadSession;

/// <summary>
/// Hands the helper's arguments to a broker process of itself. The readiness endpoint is the
/// inherited client handle of an anonymous pipe that the launcher creates: no fixed name or port.
/// </summary>
internal static class BrokerStartup
{
    private const byte LeaseHeld = 1;

    internal sealed record Endpoint(string Handle);
    internal sealed record Request(string[] Arguments, Endpoint Readiness);

    /// <summary>The readiness handle (a positive decimal number), then the helper's own arguments.</summary>
    internal static Request Parse(string[] args) =>
        args.Length >= 2 && long.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out var handle) && handle > 0
            ? new(args[1..], new(args[0]))
            : throw new ArgumentException("broker_arguments");

    /// <summary>
    /// Starts the broker with --broker, the readiness handle and the same arguments, and returns once it
    /// says it holds the product lease. The pipe ends when the broker exits, so an exit first reads nothing.
    /// </summary>
    internal static async Task Launch(string exe, string[] args)
    {
        using var pipe = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
        var start = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var argument in (string[])["--broker", pipe.GetClientHandleAsString(), .. args])
            start.ArgumentList.Add(argument);
        using (Process.Start(start) ?? throw new IOException("broker_start")) { }
        // Only the broker holds the write end now.
        pipe.DisposeLocalCopyOfClientHandle();
        var signal = new byte[1];
        if (await pipe.ReadAsync(signal) != 1 || signal[0] != LeaseHeld)
            throw new IOException("broker_exited");
    }

    internal static async Task NotifyLeaseHeld(Endpoint readiness)
    {
        await using var pipe = new AnonymousPipeClientStream(PipeDirection.Out, readiness.Handle);
        await pipe.WriteAsync(new[] { LeaseHeld });
        await pipe.FlushAsync();
    }
}
