using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Blocker.Core;

/// <summary>The client side of the guard's pipe: one JSON request line, one JSON answer line.</summary>
public static class PipeClient
{
    /// <summary>Sends one request to the service and reads its one-line answer. Throws when the
    /// service could not be reached or answered nothing readable.</summary>
    public static async Task<PipeResponse?> AskAsync(PipeRequest r)
    {
        await using var pipe = new NamedPipeClientStream(".", Paths.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The 10 seconds cover connect, write and read together; the connect alone gives up
        // after 2 seconds.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await pipe.ConnectAsync(2000, cts.Token);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(r, Signing.Json) + "\n"), cts.Token);
        // An answer is at most 512 KiB; a longer one is cut and then fails to parse, which
        // counts as no answer.
        var buf = new byte[512 * 1024];
        int n = 0;
        while (n < buf.Length)
        {
            int got = await pipe.ReadAsync(buf.AsMemory(n), cts.Token);
            if (got == 0) break;
            n += got;
            // The answer is one line, so its newline ends the read without waiting for the
            // pipe to close.
            if (buf[n - 1] == '\n') break;
        }
        return JsonSerializer.Deserialize<PipeResponse>(Encoding.UTF8.GetString(buf, 0, n), Signing.Json);
    }
}
