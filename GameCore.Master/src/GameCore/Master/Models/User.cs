namespace GameCore.Master.Models;

public class User
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Username { get; set; } = string.Empty;
    /// <summary>PBKDF2 hash with its salt (AuthService).</summary>
    public string PasswordHash { get; set; } = string.Empty;
    public string Role { get; set; } = "User";
    public ulong? DiscordId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class UserNodeAssignment
{
    public Guid UserId { get; set; }
    public Guid NodeId { get; set; }
    public User User { get; set; } = null!;
    public Node Node { get; set; } = null!;
}

public class UserServerAssignment
{
    public Guid UserId { get; set; }
    public Guid ServerId { get; set; }
    public User User { get; set; } = null!;
    public Server Server { get; set; } = null!;
}
