/*
 * Manages a folder of game server archives under the "Repository" subfolder of the configured
 * Node:RootDirectory (default /opt/GameCore), with one subfolder per game id. The constructor
 * creates that folder. GetAvailableVersions lists archive file names, GetVersionFilePath turns one
 * of those names back into an existing path, and DownloadToRepositoryAsync streams a URL into a
 * temp file and then renames it. All three pass the paths they build from caller input through
 * IsWithin.
 */
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace GameCore.Node.Services;

public class RepositoryService
{
    private readonly ILogger<RepositoryService> _logger;
    private readonly IConfiguration _config;
    /// <summary>
    /// Every path built from a caller's gameId or file name is checked against this root with
    /// IsWithin.
    /// </summary>
    private readonly string _repositoryPath;

    public RepositoryService(ILogger<RepositoryService> logger, IConfiguration config)
    {
        _logger = logger;
        _config = config;
        var rootDir = _config["Node:RootDirectory"] ?? "/opt/GameCore";
        _repositoryPath = Path.Combine(rootDir, "Repository");
        
        if (!Directory.Exists(_repositoryPath))
        {
            Directory.CreateDirectory(_repositoryPath);
        }
    }

    public List<string> GetAvailableVersions(string gameId)
    {
        var gamePath = Path.Combine(_repositoryPath, gameId);
        _logger.LogInformation("Scanning for versions in: {Path}", gamePath);

        // Ids that resolve outside the repository, such as "../x", and missing folders both give
        // an empty list rather than an exception.
        if (!IsWithin(_repositoryPath, gamePath) || !Directory.Exists(gamePath)) 
        {
            _logger.LogWarning("Repository path does not exist: {Path}", gamePath);
            return new List<string>();
        }

        // Return file names
        var files = Directory.GetFiles(gamePath);
        _logger.LogInformation("Found {Count} files in {Path}", files.Length, gamePath);
        foreach(var f in files) {
            _logger.LogInformation(" - File: {File}", f);
        }

        // Only top-level files ending in .zip or .tar.gz count, with a case-sensitive match, so
        // "A.ZIP" is skipped; bare names are returned so callers can pass them to
        // GetVersionFilePath.
        var result = files
            .Where(f => f.EndsWith(".zip") || f.EndsWith(".tar.gz"))
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrEmpty(name))
            .Select(name => name!)
            .ToList();
            
        _logger.LogInformation("Returning {Count} valid versions", result.Count);
        return result;
    }

    public string? GetVersionFilePath(string gameId, string fileName)
    {
        var gamePath = Path.Combine(_repositoryPath, gameId);
        var path = Path.Combine(gamePath, fileName);
        // gameId must stay inside the repository and fileName inside that game's folder, so
        // "../other/a.zip" returns null; an absolute fileName replaces the whole path in Combine
        // and fails the second check.
        if (!IsWithin(_repositoryPath, gamePath) || !IsWithin(gamePath, path))
        {
            return null;
        }
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// GetFullPath resolves ".." segments, and the added separator stops "/repo/game" from matching
    /// "/repo/gameX"; a path equal to the base also fails, so a gameId of "" or "." is rejected.
    /// </summary>
    private static bool IsWithin(string baseDir, string path)
    {
        var root = Path.GetFullPath(baseDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar))
        {
            root += Path.DirectorySeparatorChar;
        }
        return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }

    /// <summary>
    /// 从 URL 下载文件到仓库
    /// </summary>
    public async Task<string> DownloadToRepositoryAsync(string gameId, string url)
    {
        var dir = Path.Combine(_repositoryPath, gameId);
        if (!IsWithin(_repositoryPath, dir))
        {
            throw new ArgumentException("Invalid game id", nameof(gameId));
        }
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // 从 URL 提取文件名
        var fileName = "server_package.zip";
        try
        {
            var uri = new Uri(url);
            var segment = uri.Segments.LastOrDefault();
            if (!string.IsNullOrEmpty(segment))
            {
                if (segment.EndsWith(".zip") || segment.EndsWith(".tar.gz"))
                {
                    fileName = segment;
                }
            }
        }
        catch { }

        // 如果文件已存在，加上时间戳以保证文件名唯一
        if (File.Exists(Path.Combine(dir, fileName)))
        {
             // "a.zip" becomes "a_<yyyyMMddHHmmss>.zip"; for "a.tar.gz" only ".gz" counts as the
             // extension, giving "a.tar_<stamp>.gz".
             fileName = $"{Path.GetFileNameWithoutExtension(fileName)}_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(fileName)}";
        }

        var fullPath = Path.Combine(dir, fileName);
        if (!IsWithin(dir, fullPath))
        {
            throw new ArgumentException("Invalid file name in URL", nameof(url));
        }
        // Writing to a ".tmp" sibling first keeps a partial download from appearing under a name
        // that GetAvailableVersions would list.
        var tempPath = fullPath + ".tmp";

        _logger.LogInformation("Downloading {Url} to {Path}...", url, fullPath);

        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromMinutes(30); // 大文件超时放宽
            client.DefaultRequestHeaders.Add("User-Agent", "GameCore/1.0");

            // Returns once the headers arrive, so the body streams to disk instead of being
            // buffered; a non-success status throws into the catch below.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            using var stream = await response.Content.ReadAsStreamAsync();
            using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true); // 80KB buffer
            
            await stream.CopyToAsync(fileStream);
            await fileStream.FlushAsync();
            // Closed before the move because the stream holds the temp file with FileShare.None.
            fileStream.Close();

            // 下载成功，重命名
            if (File.Exists(fullPath)) File.Delete(fullPath);
            File.Move(tempPath, fullPath, true);

            _logger.LogInformation("Download complete: {Path}", fullPath);
            // Only the file name is returned; pair it with gameId in GetVersionFilePath to get the
            // path.
            return fileName;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download to repository");
            // On any failure, including the 30-minute timeout, the partial temp file is removed
            // before the exception is rethrown.
            if (File.Exists(tempPath)) File.Delete(tempPath);
            throw;
        }
    }
}
