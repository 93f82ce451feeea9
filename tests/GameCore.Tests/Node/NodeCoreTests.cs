using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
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
    public static readonly Guid NodeId = Guid.NewGuid();
    private void Add(string method, params object?[] args) => calls.Enqueue((method, args));

    public Guid RegisterNode(string apiKey, OperatingSystemType os, string root)
    {
        Add(nameof(RegisterNode), apiKey, Context.ConnectionId);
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
}

public class NodeCoreTests : IAsyncLifetime
{
    private readonly ConcurrentQueue<(string Method, object?[] Args)> _calls = new();
    private readonly string _root = Directory.CreateTempSubdirectory("gc-node-").FullName;
    private WebApplication _master = null!;
    private Process? _node;
    private string _nodeUrl = "";
    private string _connectionId = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(_calls);
        _master = builder.Build();
        _master.MapHub<FakeMasterHub>("/hubs/node");
        // The licence server stand-in: always refuses.
        _master.MapPost("/verify", () => Results.Ok(new { IsValid = false, Message = "refused" }));
        await _master.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (_node is { HasExited: false }) { _node.Kill(entireProcessTree: true); await _node.WaitForExitAsync(); }
        await _master.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>Starts the built node agent as a process on a free port.</summary>
    private async Task StartNodeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _nodeUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "GameCore.sln"))) repo = Path.GetDirectoryName(repo)!;

        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = _root, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "GameCore.Node.dll"), "--urls", _nodeUrl,
                     $"--Node:MasterUrl={_master.Urls.First()}", "--Node:ApiKey=node-key", $"--Node:RootDirectory={_root}",
                     $"--Node:SteamCmdPath={Path.Combine(repo, "stubs", "steamcmd.sh")}",
                     "--License:Key=some-key", $"--License:ServerUrl={_master.Urls.First()}/verify" })
            psi.ArgumentList.Add(a);
        psi.Environment["STEAMCMD_BUILDID"] = "4242";
        _node = Process.Start(psi)!;
        _node.OutputDataReceived += (_, _) => { };
        _node.ErrorDataReceived += (_, _) => { };
        _node.BeginOutputReadLine();
        _node.BeginErrorReadLine();
    }

    private async Task<object?[]> WaitFor(string method, Func<object?[], bool>? match = null)
    {
        for (var i = 0; i < 300; i++)
        {
            var hit = _calls.FirstOrDefault(c => c.Method == method && (match?.Invoke(c.Args) ?? true));
            if (hit.Method != null) return hit.Args;
            await Task.Delay(100);
        }
        throw new TimeoutException($"{method} not received");
    }

    private ISingleClientProxy Node => _master.Services.GetRequiredService<IHubContext<FakeMasterHub>>().Clients
        .Client(_connectionId);
    private static CancellationToken Timeout => new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    [Fact]
    public async Task Node_Registers_RunsServerWithOutputInputCrashAndStop_InstallsWithSteamCmd()
    {
        var serverDir = Path.Combine(_root, "Servers", "game");
        Directory.CreateDirectory(serverDir);
        var script = Path.Combine(serverDir, "run.sh");
        File.WriteAllText(script, "#!/bin/sh\necho \"hello $1\"\necho oops >&2\nread line\necho \"got $line\"\nexit 3\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await StartNodeAsync();

        _connectionId = (string)(await WaitFor("RegisterNode"))[1]!;
        // Registration, then node info with the licence limit (refused licence: 0) and its own URL.
        var info = await WaitFor("ReportNodeInfo");
        Assert.Equal(FakeMasterHub.NodeId, info[0]);
        Assert.Equal(_nodeUrl, info[1]);
        Assert.Equal(0, info[2]);

        var serverId = Guid.NewGuid();
        Assert.True(await Node.InvokeAsync<bool>("StartServer", serverId, "game/run.sh", "world", Timeout));
        await WaitFor("UpdateServerStatus", a => (ServerState)a[0]! == ServerState.Running && a[1] != null);
        await WaitFor("StreamLog", a => (string)a[0]! == "hello world" && !(bool)a[1]!);
        await WaitFor("StreamLog", a => (string)a[0]! == "oops" && (bool)a[1]!);
        await Node.SendAsync("SendInput", serverId, "say hi");
        var crash = await WaitFor("ServerCrashed");
        Assert.Equal(3, crash[0]);
        Assert.Contains("got say hi", (string)crash[1]!);

        // A stop that was asked for is no crash, whatever the exit code.
        _calls.Clear();
        Assert.True(await Node.InvokeAsync<bool>("RestartServer", serverId, Timeout));
        await WaitFor("StreamLog", a => (string)a[0]! == "hello world");
        Assert.True(await Node.InvokeAsync<bool>("StopServer", serverId, true, Timeout));
        await WaitFor("UpdateServerStatus", a => (ServerState)a[0]! == ServerState.Stopped);
        Assert.DoesNotContain(_calls, c => c.Method == "ServerCrashed");

        // SteamCMD (stand-in) install: progress messages and the buildid of the app manifest.
        var buildId = await Node.InvokeAsync<string?>("InstallSteamApp", serverId, 740, "cs2", false, Timeout);
        Assert.Equal("4242", buildId);
        await WaitFor("InstallProgress", a => (int)a[0]! == 45 && (string)a[1]! == "downloading");

        var backup = await Node.InvokeAsync<string>("BackupServer", serverId, "game", Timeout);
        Assert.StartsWith("Backup created: Backups/backup_", backup);
        await WaitFor("BackupComplete");
    }

    [Fact]
    public async Task FileApi_RefusesWrongApiKey()
    {
        await StartNodeAsync();
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try { (await http.GetAsync($"{_nodeUrl}/health")).EnsureSuccessStatusCode(); break; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
        }
        using var wrong = new HttpRequestMessage(HttpMethod.Get, $"{_nodeUrl}/api/files/list?path=");
        wrong.Headers.Add("X-Api-Key", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(wrong)).StatusCode);
        using var right = new HttpRequestMessage(HttpMethod.Get, $"{_nodeUrl}/api/files/list?path=");
        right.Headers.Add("X-Api-Key", "node-key");
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(right)).StatusCode);
    }
}
