/*
 * Tests the Master's node handling against the services built by MasterTestServices. Node rows are
 * written straight through the DbContext factory, then ServerService and NodeHub are resolved from
 * a scope and called directly. The tests check that server creation respects a node's game server
 * limit, and that a limit report from a connection other than the node's own grants nothing. They
 * also check that RegisterNode maps an API key to its node, records the connection and marks the
 * node online.
 */
using GameCore.Master.Data;
using GameCore.Master.Hubs;
using GameCore.Master.Models;
using GameCore.Master.Services;
using GameCore.Shared.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GameCore.Tests.Master;

using Node = GameCore.Master.Models.Node;

public class NodeHubTests
{
    /// <summary>
    /// Seeds one node with the given limit and a number of servers on it. The servers take node.Id
    /// before SaveChangesAsync, so the id must already be set once Add has run.
    /// </summary>
    private static async Task<Node> AddNodeAsync(ServiceProvider sp, int? gameServerLimit = null, int servers = 0)
    {
        await using var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        var node = new Node { Name = "node-a", ApiKey = "key-a", GameServerLimit = gameServerLimit };
        db.Nodes.Add(node);
        for (var i = 0; i < servers; i++) db.Servers.Add(new Server { NodeId = node.Id, Name = $"s{i}", RelativePath = $"s{i}" });
        await db.SaveChangesAsync();
        return node;
    }

    [Fact]
    public async Task CreateServer_RefusedAtNodeGameServerLimit()
    {
        await using var sp = await MasterTestServices.BuildAsync();
        // With a limit of 1 and one existing server, the next create is the one over the limit.
        var node = await AddNodeAsync(sp, gameServerLimit: 1, servers: 1);
        using var scope = sp.CreateScope();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => scope.ServiceProvider.GetRequiredService<ServerService>()
            .CreateServerAsync(node.Id, "extra", "", "run.sh", "", 0, false, null, null, false));

        Assert.Contains("Game server limit reached on node 'node-a'", ex.Message);
    }

    [Fact]
    public async Task CreateServer_RefusedOnNodeThatNeverReported_EvenAfterAnotherConnectionReportsForIt()
    {
        await using var sp = await MasterTestServices.BuildAsync();
        var node = new Node { Name = "silent", ApiKey = "key-s" };
        await using (var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            db.Nodes.Add(node);
            await db.SaveChangesAsync();
        }
        using var scope = sp.CreateScope();
        var hub = scope.ServiceProvider.GetRequiredService<NodeHub>();
        // This connection never registered for the node, so its report must not count as the
        // node's own.
        hub.Context = new CallerContext("stranger");
        await hub.ReportNodeInfo(node.Id, "9.9.9", "http://evil", null);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => scope.ServiceProvider.GetRequiredService<ServerService>()
            .CreateServerAsync(node.Id, "first", "", "run.sh", "", 0, false, null, null, false));
        // The node has no limit of its own and no accepted report, so zero servers are allowed,
        // even for the first one.
        Assert.Contains("allows 0 server(s)", ex.Message);
    }

    [Fact]
    public async Task RegisterNode_RefusesUnknownKey_AcceptsKnownKey()
    {
        await using var sp = await MasterTestServices.BuildAsync();
        var node = await AddNodeAsync(sp);
        using var scope = sp.CreateScope();
        var hub = scope.ServiceProvider.GetRequiredService<NodeHub>();
        hub.Context = new CallerContext("conn-1");

        // A wrong key yields Guid.Empty and leaves the static node-to-connection lookup without an
        // entry for the node.
        Assert.Equal(Guid.Empty, await hub.RegisterNode("wrong", OperatingSystemType.Linux, "/srv"));
        Assert.Null(NodeHub.GetConnectionForNode(node.Id));

        Assert.Equal(node.Id, await hub.RegisterNode("key-a", OperatingSystemType.Linux, "/srv"));
        Assert.Equal("conn-1", NodeHub.GetConnectionForNode(node.Id));
        await using var db = await sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        // Only one node was seeded in this test, so SingleAsync reads that row.
        var row = await db.Nodes.SingleAsync();
        Assert.True(row.IsOnline);
        Assert.Equal(OperatingSystemType.Linux, row.OS);
        Assert.Equal("/srv", row.RootDirectory);
    }
}
