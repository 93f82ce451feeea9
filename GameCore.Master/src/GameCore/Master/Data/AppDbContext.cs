using GameCore.Master.Models;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Data;

/// <summary>
/// The hub and the endpoints create one short-lived context per call through IDbContextFactory.
/// Don't hold one context across calls.
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<Node> Nodes => Set<Node>();
    public DbSet<Server> Servers => Set<Server>();
    public DbSet<User> Users => Set<User>();
    public DbSet<UserNodeAssignment> UserNodeAssignments => Set<UserNodeAssignment>();
    public DbSet<UserServerAssignment> UserServerAssignments => Set<UserServerAssignment>();
    public DbSet<Bucket> Buckets => Set<Bucket>();
    public DbSet<BucketAssignment> BucketAssignments => Set<BucketAssignment>();
    public DbSet<BucketAccessKey> BucketAccessKeys => Set<BucketAccessKey>();
    public DbSet<GitRepo> GitRepos => Set<GitRepo>();
    public DbSet<GitRepoAssignment> GitRepoAssignments => Set<GitRepoAssignment>();
    public DbSet<GitRepoStar> GitRepoStars => Set<GitRepoStar>();
    public DbSet<GitAccessToken> GitAccessTokens => Set<GitAccessToken>();
    public DbSet<ScheduledTask> ScheduledTasks => Set<ScheduledTask>();
    public DbSet<ActivityLog> ActivityLogs => Set<ActivityLog>();
    public DbSet<Setting> Settings => Set<Setting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Composite keys in the order FindAsync is called with: (userId, otherId).
        modelBuilder.Entity<UserNodeAssignment>().HasKey(a => new { a.UserId, a.NodeId });
        modelBuilder.Entity<UserServerAssignment>().HasKey(a => new { a.UserId, a.ServerId });
        modelBuilder.Entity<BucketAssignment>().HasKey(a => new { a.UserId, a.BucketId });
        modelBuilder.Entity<GitRepoAssignment>().HasKey(a => new { a.UserId, a.RepoId });
        modelBuilder.Entity<GitRepoStar>().HasKey(s => new { s.UserId, s.RepoId });
        // Settings hold one row per string key, with no surrogate id.
        modelBuilder.Entity<Setting>().HasKey(s => s.Key);

        modelBuilder.Entity<User>().HasIndex(u => u.Username).IsUnique();
        // RegisterNode finds a node by ApiKey with FirstOrDefault. This index keeps that lookup to
        // a single row.
        modelBuilder.Entity<Node>().HasIndex(n => n.ApiKey).IsUnique();
        // A node row allows no game servers until its agent reports its licence limit.
        modelBuilder.Entity<Node>().Property(n => n.GameServerLimit).HasDefaultValue(0);
        modelBuilder.Entity<GitRepo>().HasIndex(r => r.Slug).IsUnique();
        // Bucket slugs are unique per node only. Two nodes may each hold a bucket with the same
        // slug, while repo slugs (above) are unique across all nodes.
        modelBuilder.Entity<Bucket>().HasIndex(b => new { b.NodeId, b.Slug }).IsUnique();
        modelBuilder.Entity<BucketAccessKey>().HasIndex(k => k.AccessKeyId).IsUnique();

        // Deleting a repo keeps its forks; deleting a server drops its schedules.
        modelBuilder.Entity<GitRepo>().HasOne(r => r.ForkedFromRepo).WithMany().HasForeignKey(r => r.ForkedFromRepoId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<GitRepo>().HasOne(r => r.CreatedByUser).WithMany().HasForeignKey(r => r.CreatedByUserId);
        // Because of Cascade, a server cannot be deleted while leaving orphaned ScheduledTask rows
        // behind.
        modelBuilder.Entity<ScheduledTask>().HasOne(t => t.Server).WithMany().HasForeignKey(t => t.ServerId).OnDelete(DeleteBehavior.Cascade);
    }
}
