using System.Collections.Generic;
using System.Text.Json;

namespace GameCore.Shared.DTOs;

/// <summary>
/// A deployable game template. Executables are relative to the server folder, with forward
/// slashes.
/// </summary>
public class GameDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string IconEmoji { get; set; } = string.Empty;
    /// <summary>0 for games that are not installed with SteamCMD (repository packages instead).</summary>
    public int SteamAppId { get; set; }
    public bool RequiresSteam => SteamAppId > 0;
    /// <summary>Executable on Linux nodes.</summary>
    public string DefaultExecutable { get; set; } = string.Empty;
    /// <summary>Executable on Windows nodes (or Linux nodes forced to the Windows build).</summary>
    public string DefaultExecutableWindows { get; set; } = string.Empty;
    public string DefaultArguments { get; set; } = string.Empty;
}

/// <summary>
/// The curated templates plus the custom ones from games.json (a JSON array of GameDefinition).
/// </summary>
public static class GameCatalog
{
    private static readonly List<GameDefinition> Curated =
    [
        new()
        {
            Id = "cs2",
            Name = "Counter-Strike 2",
            Description = "Counter-Strike 2 dedicated server.",
            IconEmoji = "🔫",
            SteamAppId = 730,
            DefaultExecutable = "game/bin/linuxsteamrt64/cs2",
            DefaultExecutableWindows = "game/bin/win64/cs2.exe",
            DefaultArguments = "-dedicated +map de_dust2"
        },
        new()
        {
            Id = "rust",
            Name = "Rust",
            Description = "Rust dedicated server.",
            IconEmoji = "🪓",
            SteamAppId = 258550,
            DefaultExecutable = "RustDedicated",
            DefaultExecutableWindows = "RustDedicated.exe",
            DefaultArguments = "-batchmode -nographics +server.port 28015 +server.identity gamecore"
        }
    ];

    public static IReadOnlyList<GameDefinition> Games { get; private set; } = Curated;

    public static GameDefinition? GetById(string id) => Games.FirstOrDefault(g => g.Id == id);

    public static GameDefinition? GetBySteamAppId(int appId) =>
        appId > 0 ? Games.FirstOrDefault(g => g.SteamAppId == appId) : null;

    /// <summary>
    /// Parses games.json and puts its entries beside the curated templates; an entry with a
    /// curated id replaces that template. Throws JsonException on malformed JSON and
    /// InvalidDataException on an entry without an id, leaving the catalogue unchanged.
    /// </summary>
    public static void LoadCustomGames(string json)
    {
        var custom = JsonSerializer.Deserialize<List<GameDefinition>>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
        if (custom.Any(g => string.IsNullOrWhiteSpace(g?.Id)))
            throw new InvalidDataException("Every game needs an \"Id\".");
        Games = [.. Curated.Where(c => custom.All(g => g.Id != c.Id)), .. custom];
    }
}
