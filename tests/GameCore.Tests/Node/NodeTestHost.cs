/*
 * Hosts a SignalR hub at /hubs/node on a local port, together with a licence check that always
 * refuses, then runs the built node agent as a child process pointed at both. FakeMasterHub
 * answers RegisterNode and otherwise only queues each call, with chosen arguments, into the shared
 * Calls queue. Tests read that queue through WaitFor and send commands back through the connection
 * found by RegisteredNodeAsync. InitializeAsync must run before StartNode, which needs the hub's
 * bound URL, and DisposeAsync ends the node before deleting its root folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GameCore.Tests.Node;

/// <summary>Records what the node sends; stands in for the Master's NodeHub.</summary>
public class FakeMasterHub(ConcurrentQueue<(string Method, object?[] Args)> calls) : Hub
{
    /// <summary>
    /// Static, so the same id is returned to every accepted registration and tests can compare
    /// against it.
    /// </summary>
    public static readonly Guid NodeId = Guid.NewGuid();
    /// <summary>
    /// Records only the arguments passed here, so tests index into them; ReportNodeInfo, for
    /// example, stores nodeId, apiUrl and limit, and leaves the version out.
    /// </summary>
    private void Add(string method, params object?[] args) => calls.Enqueue((method, args));

    public Guid RegisterNode(string apiKey, OperatingSystemType os, string root)
    {
        // The connection id stored second is what RegisteredNodeAsync uses to address the node.
        Add(nameof(RegisterNode), apiKey, Context.ConnectionId);
        // "node-key" is the key StartNode passes by default; any other key gets Guid.Empty.
        return apiKey == "node-key" ? NodeId : Guid.Empty;
    }
    public void ReportNodeInfo(Guid nodeId, string version, string apiUrl, int? limit) => Add(nameof(ReportNodeInfo), nodeId, apiUrl, limit);
    public void Heartbeat(Guid nodeId) => Add(nameof(Heartbeat), nodeId);
    public void UpdateNodeMetrics(Guid nodeId, SystemMetricsDto metrics) => Add(nameof(UpdateNodeMetrics), metrics);
    public void StreamLog(Guid serverId, string line, bool isError) => Add(nameof(StreamLog), line, isError);
    public void UpdateServerStatus(Guid serverId, ServerStatusDto status) => Add(nameof(UpdateServerStatus), status.State, status.ProcessId);
    public void ServerCrashed(Guid serverId, int exitCode, string lastOutput) => Add(nameof(ServerCrashed), exitCode, lastOutput);
    public void InstallProgress(Guid serverId, int pct, string status) => Add(nameof(InstallProgress), pct, status);
    public void BackupComplete(Guid serverId, string path, long size) => Add(nameof(BackupComplete), path, size);
    public void ReportBucketUsage(Guid bucketId, long usedBytes) => Add(nameof(ReportBucketUsage), bucketId, usedBytes);
    public void ReportGitPush(string slug, string username, long sizeBytes) => Add(nameof(ReportGitPush), slug, username, sizeBytes);
    public void ReportAccessKeyUsed(string accessKeyId) => Add(nameof(ReportAccessKeyUsed), accessKeyId);
    public void ReportGitTokenUsed(string tokenHash) => Add(nameof(ReportGitTokenUsed), tokenHash);
}

/// <summary>Hosts FakeMasterHub and the licence server stand-in, and starts the built node agent against them.</summary>
public abstract class NodeTestHost : IAsyncLifetime
{
    /// <summary>
    /// Registered as a singleton, so each hub instance built per call writes to this same queue.
    /// </summary>
    protected readonly ConcurrentQueue<(string Method, object?[] Args)> Calls = new();
    protected readonly string Root = Directory.CreateTempSubdirectory("gc-node-").FullName;
    protected string NodeUrl = "";
    private WebApplication _master = null!;
    private Process? _node;

    public virtual async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS choose a free port, and _master.Urls gives the bound address once the
        // host is started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(Calls);
        _master = builder.Build();
        _master.MapHub<FakeMasterHub>("/hubs/node");
        // The licence server stand-in: always refuses.
        _master.MapPost("/verify", () => Results.Ok(new { IsValid = false, Message = "refused" }));
        await _master.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // Killing the whole process tree also ends the processes the node started, so they are
        // gone before Root is deleted.
        if (_node is { HasExited: false }) { _node.Kill(entireProcessTree: true); await _node.WaitForExitAsync(); }
        await _master.DisposeAsync();
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>Starts the built node agent as a process on a free port.</summary>
    protected void StartNode(params string[] extraArgs)
    {
        NodeUrl = TestSupport.FreeUrl();
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
        // extraArgs come last, so a repeated key there overrides these defaults.
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "GameCore.Node.dll"), "--urls", NodeUrl,
                     $"--Node:MasterUrl={_master.Urls.First()}", "--Node:ApiKey=node-key", $"--Node:RootDirectory={Root}",
                     $"--Node:SteamCmdPath={Path.Combine(TestSupport.RepoRoot(), "stubs", "steamcmd.sh")}",
                     $"--License:ServerUrl={_master.Urls.First()}/verify" }.Concat(extraArgs))
            psi.ArgumentList.Add(a);
        psi.Environment["STEAMCMD_BUILDID"] = "4242";
        _node = Process.Start(psi)!;
        // Reads both redirected streams asynchronously so that the child never stalls on a full
        // pipe.
        _node.BeginOutputReadLine();
        _node.BeginErrorReadLine();
    }

    protected async Task<object?[]> WaitFor(string method, Func<object?[], bool>? match = null)
    {
        // Makes up to 300 checks 100 ms apart, about 30 seconds in all.
        for (var i = 0; i < 300; i++)
        {
            // Scans all recorded calls, old ones included, so tests clear Calls when only later
            // calls may match.
            var hit = Calls.FirstOrDefault(c => c.Method == method && (match?.Invoke(c.Args) ?? true));
            // A miss gives the default tuple, whose Method is null.
            if (hit.Method != null) return hit.Args;
            await Task.Delay(100);
        }
        throw new TimeoutException($"{method} not received");
    }

    /// <summary>Waits for the node to register; returns the hub client of its connection.</summary>
    protected async Task<ISingleClientProxy> RegisteredNodeAsync() =>
        _master.Services.GetRequiredService<IHubContext<FakeMasterHub>>().Clients.Client((string)(await WaitFor("RegisterNode"))[1]!);
}
