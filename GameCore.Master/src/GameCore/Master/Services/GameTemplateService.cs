/*
 * Reads and writes the raw games.json catalog text, creating a file holding an empty JSON array at
 * construction when none exists, and checking new text with the game catalog loader before
 * overwriting it.
 */
using System.Text.Json;
using GameCore.Shared.DTOs;
using Microsoft.Extensions.Logging;

namespace GameCore.Master.Services;

public class GameTemplateService
{
    private readonly ILogger<GameTemplateService> _logger;
    private readonly string _gamesConfigPath;

    public GameTemplateService(ILogger<GameTemplateService> logger)
    {
        _logger = logger;
        _gamesConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "games.json");
        
        // A games.json relative to the current working directory takes precedence over the copy
        // beside the application binaries.
        if (File.Exists("games.json"))
        {
            _gamesConfigPath = "games.json";
        }

        // Ensure file exists
        if (!File.Exists(_gamesConfigPath))
        {
            File.WriteAllText(_gamesConfigPath, "[]");
        }
    }

    public async Task<string> GetRawJsonAsync()
    {
        if (!File.Exists(_gamesConfigPath)) return "[]";
        return await File.ReadAllTextAsync(_gamesConfigPath);
    }

    public async Task<bool> SaveRawJsonAsync(string json)
    {
        // Returns true or rethrows; the file is written only after LoadCustomGames accepts the
        // text without throwing.
        try
        {
            // Validate
            GameCatalog.LoadCustomGames(json);

            await File.WriteAllTextAsync(_gamesConfigPath, json);
            _logger.LogInformation("Updated games.json via web editor");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save games.json");
            throw; // Re-throw to let the UI explain the error
        }
    }
}
