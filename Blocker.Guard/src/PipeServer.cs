using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Blocker.Core;
using Serilog;

namespace Blocker.Guard;

/// <summary>
/// Serves the pipe: one JSON PipeRequest line in, one JSON PipeResponse line out, many clients
/// at once.
/// </summary>
public sealed class PipeServer(GuardCore core, OsProtections protections)
{
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pipe = Create();
            try { await pipe.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            _ = Task.Run(() => ServeAsync(pipe));
        }
    }

    private static NamedPipeServerStream Create()
    {
        const PipeOptions options = PipeOptions.Asynchronous;
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(Paths.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options);
        // The service runs as SYSTEM; signed-in users may connect too.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(Paths.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options, 0, 0, security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using var _ = pipe;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            var line = await reader.ReadLineAsync(cts.Token);
            if (line == null) return;
            PipeResponse answer;
            try { answer = await HandleAsync(JsonSerializer.Deserialize<PipeRequest>(line, Signing.Json) ?? new PipeRequest()); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Pipe request failed");
                answer = new PipeResponse { Ok = false, Error = ex.Message };
            }
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer, Signing.Json) + "\n"), cts.Token);
            await pipe.FlushAsync(cts.Token);
            if (OperatingSystem.IsWindows()) pipe.WaitForPipeDrain();
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { Log.Debug(ex, "Pipe client left"); }
    }

    public async Task<PipeResponse> HandleAsync(PipeRequest r) => r.Cmd switch
    {
        PipeCommands.State => new PipeResponse { Ok = true, State = core.Snapshot() },
        PipeCommands.Login => await core.LoginAsync(r.Token ?? ""),
        PipeCommands.Logout => core.Logout(),
        PipeCommands.Set => await core.SetToggleAsync(r.Setting ?? "", r.On),
        PipeCommands.AddKeyword => await core.AddKeywordAsync(r.Text ?? ""),
        PipeCommands.DeleteKeyword => await core.DeleteKeywordAsync(r.Text ?? ""),
        PipeCommands.Request => await RequestAsync(r.Setting ?? ""),
        PipeCommands.Requests => core.ListRequests(),
        PipeCommands.Apply => await ApplyAsync(),
        PipeCommands.Log => new PipeResponse { Ok = true, Log = core.ActivityLog() },
        PipeCommands.Sync => await core.SyncAsync(),
        PipeCommands.ReportMatch => Match(),
        PipeCommands.Partner => await core.PartnerAsync(r.Text ?? PipeCommands.PartnerGet, null),
        PipeCommands.Ping => await core.PingAsync(),
        PipeCommands.Update => Updater.Handle(r.Text, r.Token),
        _ => new PipeResponse { Ok = false, Error = "Unknown command" },
    };

    private Task<PipeResponse> RequestAsync(string setting)
    {
        if (!Settings.IsValid(setting)) return Task.FromResult(new PipeResponse { Ok = false, Error = "Unknown setting." });
        return setting.StartsWith(Settings.KeywordDeletePrefix, StringComparison.Ordinal)
            ? core.RequestKeywordDeletionAsync(setting[Settings.KeywordDeletePrefix.Length..])
            : core.RequestChangeAsync(setting);
    }

    private async Task<PipeResponse> ApplyAsync()
    {
        await core.SyncAsync();
        protections.Apply();
        return new PipeResponse { Ok = true };
    }

    private PipeResponse Match()
    {
        core.CountBlocked();
        return new PipeResponse { Ok = true };
    }
}
