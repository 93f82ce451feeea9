/*
 * Checks two shared helpers. PathNormalizer.SafeCombine must return null for any relative path
 * that is rooted or climbs out of the root, and the full combined path otherwise. GameCatalog must
 * keep custom entries loaded from JSON beside its curated ones.
 */
using System.Text.Json;
using GameCore.Shared.DTOs;
using GameCore.Shared.Helpers;
using Xunit;

namespace GameCore.Tests.Shared;

public class PathNormalizerTests
{
    [Fact]
    public void SafeCombine_RefusesRootedAndEscapingPaths_AndKeepsInsideOnes()
    {
        var root = Path.Combine(Path.GetTempPath(), "gc-root");

        // Both "/" and "\" separators, and a climb that comes after a real folder, must all be
        // caught.
        Assert.Null(PathNormalizer.SafeCombine(root, "../outside"));
        Assert.Null(PathNormalizer.SafeCombine(root, "srv/../../outside"));
        Assert.Null(PathNormalizer.SafeCombine(root, "..\\outside"));
        Assert.Null(PathNormalizer.SafeCombine(root, "/etc/passwd"));
        Assert.Null(PathNormalizer.SafeCombine(root, "\\Windows"));
        Assert.Null(PathNormalizer.SafeCombine(root, "C:\\Windows"));

        // An empty relative path gives the root itself, made absolute.
        Assert.Equal(Path.GetFullPath(root), PathNormalizer.SafeCombine(root, ""));
        Assert.Equal(Path.Combine(Path.GetFullPath(root), "srv", "cfg.txt"), PathNormalizer.SafeCombine(root, "srv/cfg.txt"));
    }
}

public class GameCatalogTests
{
    [Fact]
    public void LoadCustomGames_PutsEntryBesideCuratedTemplates()
    {
        GameCatalog.LoadCustomGames("""[{"Id":"mygame","Name":"My Game","DefaultExecutable":"run.sh","DefaultExecutableWindows":"run.exe"}]""");

        var custom = GameCatalog.GetById("mygame");
        Assert.NotNull(custom);
        Assert.False(custom.RequiresSteam);
        // Lookups of curated entries by Steam app id and by id still work after the custom load.
        Assert.Equal("rust", GameCatalog.GetBySteamAppId(258550)?.Id);
        Assert.NotNull(GameCatalog.GetById("cs2"));
    }

    [Fact]
    public void LoadCustomGames_ThrowsOnBadJson()
    {
        // ThrowsAny also accepts an exception type derived from JsonException.
        Assert.ThrowsAny<JsonException>(() => GameCatalog.LoadCustomGames("[{\"Id\": "));
    }
}
