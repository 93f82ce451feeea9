/*
 * Runs the built node agent as a real process against the hub host from NodeTestHost and drives it
 * through the hub client returned by RegisteredNodeAsync. The main test follows one server from
 * start to crash, then restart and a requested stop, then a SteamCMD install and two backups. Each
 * effect is checked through the calls recorded by WaitFor. The file API tests poll /health until
 * the node answers, then check the X-Api-Key gate.
 */
using System.Net;
using GameCore.Shared.Enums;
using Microsoft.AspNetCore.SignalR;
using Xunit;

namespace GameCore.Tests.Node;

public class NodeCoreTests : NodeTestHost
{
    /// <summary>
    /// Each read makes a new 60-second token, so every hub invocation gets its own full timeout.
    /// </summary>
    private static CancellationToken Timeout => new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    [Fact]
    public async Task Node_Registers_RunsServerWithOutputInputCrashAndStop_InstallsWithSteamCmd()
    {
        var serverDir = Path.Combine(Root, "Servers", "game");
        Directory.CreateDirectory(serverDir);
        var script = Path.Combine(serverDir, "run.sh");
        // The script prints "hello" plus its first argument, writes one line to stderr, echoes one
        // line read from stdin, then exits with 3. This lets output, error output, input and a
        // non-zero exit each be checked.
        File.WriteAllText(script, "#!/bin/sh\necho \"hello $1\"\necho oops >&2\nread line\necho \"got $line\"\nexit 3\n");
        // Without the execute bit the node could not start the script on Unix.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        StartNode("--License:Key=some-key");

        var node = await RegisteredNodeAsync();
        // Registration, then node info with the licence limit (refused licence: 0) and its own URL.
        var info = await WaitFor("ReportNodeInfo");
        Assert.Equal(FakeMasterHub.NodeId, info[0]);
        Assert.Equal(NodeUrl, info[1]);
        // The limit is zero because the licence check hosted by NodeTestHost always answers
        // IsValid false.
        Assert.Equal(0, info[2]);

        var serverId = Guid.NewGuid();
        Assert.True(await node.InvokeAsync<bool>("StartServer", serverId, "game/run.sh", "world", Timeout));
        // a[1] is the process id recorded by the hub, so a non-null value means a process was
        // started.
        await WaitFor("UpdateServerStatus", a => (ServerState)a[0]! == ServerState.Running && a[1] != null);
        await WaitFor("StreamLog", a => (string)a[0]! == "hello world" && !(bool)a[1]!);
        await WaitFor("StreamLog", a => (string)a[0]! == "oops" && (bool)a[1]!);
        await node.SendAsync("SendInput", serverId, "say hi");
        // The script is blocked on its read; the input line makes it echo and exit with 3, which
        // counts as a crash.
        var crash = await WaitFor("ServerCrashed");
        Assert.Equal(3, crash[0]);
        Assert.Contains("got say hi", (string)crash[1]!);

        // A stop that was asked for is no crash, whatever the exit code.
        Calls.Clear();
        Assert.True(await node.InvokeAsync<bool>("RestartServer", serverId, Timeout));
        await WaitFor("StreamLog", a => (string)a[0]! == "hello world");
        Assert.True(await node.InvokeAsync<bool>("StopServer", serverId, true, Timeout));
        await WaitFor("UpdateServerStatus", a => (ServerState)a[0]! == ServerState.Stopped);
        Assert.DoesNotContain(Calls, c => c.Method == "ServerCrashed");

        // SteamCMD (stand-in) install: progress messages and the buildid of the app manifest.
        var buildId = await node.InvokeAsync<string?>("InstallSteamApp", serverId, 740, "cs2", false, false, Timeout);
        // StartNode sets STEAMCMD_BUILDID to 4242 in the node's environment, and that value must
        // come back as the build id.
        Assert.Equal("4242", buildId);
        await WaitFor("InstallProgress", a => (int)a[0]! == 45 && (string)a[1]! == "downloading");

        // A file another process holds locked fails the backup, and no partial archive stays as a backup.
        using (File.Open(script, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.StartsWith("Backup failed", await node.InvokeAsync<string>("BackupServer", serverId, "game", Timeout));
        // The failed attempt must leave no file in the Backups folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(serverDir, "Backups")));
        var backup = await node.InvokeAsync<string>("BackupServer", serverId, "game", Timeout);
        Assert.StartsWith("Backup created: Backups/backup_", backup);
        await WaitFor("BackupComplete");
    }

    [Fact]
    public async Task FileApi_RefusesWrongApiKey()
    {
        StartNode("--License:Key=some-key");
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try { (await http.GetAsync($"{NodeUrl}/health")).EnsureSuccessStatusCode(); break; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
        }
        using var wrong = new HttpRequestMessage(HttpMethod.Get, $"{NodeUrl}/api/files/list?path=");
        wrong.Headers.Add("X-Api-Key", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(wrong)).StatusCode);
        using var right = new HttpRequestMessage(HttpMethod.Get, $"{NodeUrl}/api/files/list?path=");
        // node-key is the key StartNode passes by default.
        right.Headers.Add("X-Api-Key", "node-key");
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(right)).StatusCode);
    }

    [Fact]
    public async Task FileApi_WithNoApiKeySet_RefusesRequestWithoutKey()
    {
        // The empty --Node:ApiKey comes after the default in the argument list, so it replaces
        // node-key.
        StartNode("--License:Key=some-key", "--Node:ApiKey=");
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try { (await http.GetAsync($"{NodeUrl}/health")).EnsureSuccessStatusCode(); break; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
        }
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync($"{NodeUrl}/api/files/list?path=")).StatusCode);
    }
}
