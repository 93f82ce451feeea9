/*
 * Provides file operations confined to a servers folder under a configured root: listing, reading,
 * writing, deleting and creating paths, zipping a server folder into its Backups subfolder, and
 * extracting archives back into that folder. Every public method resolves a caller-supplied
 * relative path against GetRootPath. All of them except CreateDirectoryAsync use
 * PathNormalizer.SafeCombine and treat a null result as a refused path. Most failures are logged
 * and returned as empty results, false or message strings rather than thrown. Creating a backup
 * triggers PruneOldBackups, and restoring a local backup opens the archive file and passes its
 * stream to RestoreFromStreamAsync.
 */
using System.IO.Compression;
using GameCore.Shared.DTOs;
using GameCore.Shared.Helpers;

namespace GameCore.Node.Services;

public class FileSystemService
{
    private readonly ILogger<FileSystemService> _logger;
    private readonly IConfiguration _config;

    public FileSystemService(ILogger<FileSystemService> logger, IConfiguration config)
    {
        _logger = logger;
        _config = config;
    }

    /// <summary>
    /// Reads Node:RootDirectory on every call and appends Servers, so with the key unset the result
    /// is /opt/GameCore/Servers on any OS.
    /// </summary>
    private string GetRootPath()
    {
        var root = _config["Node:RootDirectory"] ?? "/opt/GameCore";
        return Path.Combine(root, "Servers");
    }

    public Task<DirectoryListingDto> GetDirectoryContentsAsync(string relativePath)
    {
        var rootPath = GetRootPath();
        var fullPath = PathNormalizer.SafeCombine(rootPath, relativePath);
        // A null means SafeCombine refused the relative path. The method then returns an empty
        // listing that still echoes the requested path, the same shape used for a missing
        // directory.
        if (fullPath == null)
        {
            _logger.LogWarning("Unsafe path requested: {Path}", relativePath);
            return Task.FromResult(new DirectoryListingDto { CurrentPath = relativePath });
        }

        if (!Directory.Exists(fullPath))
        {
            _logger.LogWarning("Directory not found: {Path}", fullPath);
            return Task.FromResult(new DirectoryListingDto { CurrentPath = relativePath });
        }

        var entries = new List<FileEntryDto>();

        foreach (var dir in Directory.GetDirectories(fullPath))
        {
            var info = new DirectoryInfo(dir);
            entries.Add(new FileEntryDto
            {
                Name = info.Name,
                Path = PathNormalizer.CombineForward(relativePath, info.Name),
                IsDirectory = true,
                ModifiedAt = info.LastWriteTimeUtc
            });
        }

        foreach (var file in Directory.GetFiles(fullPath))
        {
            var info = new FileInfo(file);
            // Extension drops the leading dot: world.tar.gz gives gz, and a name without an
            // extension gives an empty string. Only file entries set SizeBytes; directory entries
            // leave it at its default.
            entries.Add(new FileEntryDto
            {
                Name = info.Name,
                Path = PathNormalizer.CombineForward(relativePath, info.Name),
                IsDirectory = false,
                SizeBytes = info.Length,
                ModifiedAt = info.LastWriteTimeUtc,
                Extension = info.Extension.TrimStart('.')
            });
        }

        // Directories sort before files because OrderByDescending puts true ahead of false, and
        // each group is then ordered by name. CurrentPath and ParentPath are built from the
        // caller's relative path, not from the resolved full path.
        return Task.FromResult(new DirectoryListingDto
        {
            CurrentPath = PathNormalizer.ToForwardSlashes(relativePath),
            ParentPath = PathNormalizer.GetParentPath(relativePath),
            Entries = entries.OrderByDescending(e => e.IsDirectory).ThenBy(e => e.Name).ToList()
        });
    }

    public Task<string> ReadFileAsync(string relativePath)
    {
        var rootPath = GetRootPath();
        var fullPath = PathNormalizer.SafeCombine(rootPath, relativePath);
        if (fullPath == null)
        {
            _logger.LogWarning("Unsafe path requested: {Path}", relativePath);
            // An empty string is returned both for a refused path and for a missing file, so
            // callers cannot tell either case from a real empty file.
            return Task.FromResult(string.Empty);
        }

        if (!File.Exists(fullPath))
        {
            _logger.LogWarning("File not found: {Path}", fullPath);
            return Task.FromResult(string.Empty);
        }

        var info = new FileInfo(fullPath);
        // Files over 1,048,576 bytes (1 MiB) are not read at all; the caller gets a fixed
        // placeholder text instead of their contents.
        if (info.Length > 1_048_576)
        {
            _logger.LogWarning("File too large to read: {Path} ({Size} bytes)", fullPath, info.Length);
            return Task.FromResult("[File too large to display]");
        }

        return File.ReadAllTextAsync(fullPath);
    }

    public async Task<bool> WriteFileAsync(string relativePath, string content)
    {
        var rootPath = GetRootPath();
        var fullPath = PathNormalizer.SafeCombine(rootPath, relativePath);
        if (fullPath == null)
        {
            _logger.LogWarning("Unsafe path requested: {Path}", relativePath);
            return false;
        }

        try
        {
            // Missing parent folders are created first, so writing to a new nested path succeeds.
            // An existing file at the path is overwritten in full.
            var directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await File.WriteAllTextAsync(fullPath, content);
            _logger.LogInformation("Wrote file: {Path}", fullPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write file: {Path}", fullPath);
            return false;
        }
    }

    public Task<bool> DeleteFileAsync(string relativePath)
    {
        var rootPath = GetRootPath();
        var fullPath = PathNormalizer.SafeCombine(rootPath, relativePath);
        if (fullPath == null)
        {
            _logger.LogWarning("Unsafe delete path rejected: {Path}", relativePath);
            return Task.FromResult(false);
        }

        try
        {
            // A file is checked before a directory, and a directory is removed with everything
            // beneath it. False means the path was refused, nothing exists there, or the delete
            // threw.
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
                return Task.FromResult(true);
            }
            if (Directory.Exists(fullPath))
            {
                Directory.Delete(fullPath, recursive: true);
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete: {Path}", fullPath);
            return Task.FromResult(false);
        }
    }

    public Task<bool> DeleteDirectoryAsync(string relativePath)
    {
        // Shares DeleteFileAsync, so this also deletes a plain file when one exists at the path.
        return DeleteFileAsync(relativePath);
    }

    public Task<bool> CreateDirectoryAsync(string relativePath)
    {
        var rootPath = GetRootPath();
        if (!PathNormalizer.IsSafePath(relativePath))
            return Task.FromResult(false);

        var fullPath = PathNormalizer.CombineNative(rootPath, relativePath);
        try
        {
            // CreateDirectory also succeeds when the folder already exists, so true is returned in
            // that case too.
            Directory.CreateDirectory(fullPath);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create directory: {Path}", fullPath);
            return Task.FromResult(false);
        }
    }

    public async Task<(string Message, string? BackupPath)> CreateBackupAsync(string relativePath, string backupName)
    {
        // The name becomes part of a file name inside Backups, so any separator or .. is refused
        // before a path is built.
        if (string.IsNullOrEmpty(backupName) || backupName.Contains('/') || backupName.Contains('\\') || backupName.Contains(".."))
            return ("Backup failed: invalid backup name", null);

        var rootPath = GetRootPath();
        var serverPath = PathNormalizer.SafeCombine(rootPath, relativePath);
        if (serverPath == null)
        {
            _logger.LogWarning("Unsafe path requested: {Path}", relativePath);
            return ("Backup failed: invalid server path", null);
        }
        if (!Directory.Exists(serverPath))
            return ("Server directory not found", null);

        var backupsDir = Path.Combine(serverPath, "Backups");
        // Backups is created outside the try, so an exception here reaches the caller instead of
        // becoming a failure message.
        Directory.CreateDirectory(backupsDir);
        // The suffix is the UTC time in yyyyMMdd_HHmmss form, so a backup named daily becomes
        // daily_, then that stamp, then .zip. Two backups with the same name in the same second
        // would target the same file.
        var backupFile = Path.Combine(backupsDir, $"{backupName}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.zip");
        var archiveCreated = false;

        try
        {
            // Compression runs on a background thread so the async API yields properly.
            await Task.Run(() =>
            {
                using var archive = System.IO.Compression.ZipFile.Open(backupFile, System.IO.Compression.ZipArchiveMode.Create);
                archiveCreated = true;
                var dirInfo = new DirectoryInfo(serverPath);
                foreach (var file in dirInfo.GetFiles("*", SearchOption.AllDirectories))
                {
                    // Anything under the Backups folder is skipped, so earlier archives and the
                    // one being written are not packed into the new archive.
                    if (file.FullName.StartsWith(backupsDir, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (file.FullName == backupFile)
                        continue;
                    // Entry names are relative to the server folder, which is what
                    // RestoreFromStreamAsync later combines with the server path again.
                    var entryName = Path.GetRelativePath(serverPath, file.FullName);
                    archive.CreateEntryFromFile(file.FullName, entryName);
                }
            });

            _logger.LogInformation("Backup created: {Path}", backupFile);
            // Pruning runs only after the archive is complete. It logs its own errors, so a
            // pruning problem does not turn the result into a failure.
            PruneOldBackups(backupsDir);
            // The message shows the archive path relative to the server folder with forward
            // slashes, while the second tuple item carries the full path.
            var relativeBackup = Path.Combine("Backups", Path.GetFileName(backupFile));
            return ($"Backup created: {PathNormalizer.ToForwardSlashes(relativeBackup)}", backupFile);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create backup for {Path}", serverPath);
            // The failure message is built from the exception text. A partly written archive is
            // deleted so it is neither kept, pruned against nor restored as a backup; an existing
            // archive that made Create fail is left alone.
            if (archiveCreated) File.Delete(backupFile);
            return ($"Backup failed: {ex.Message}", null);
        }
    }

    public async Task<string> RestoreLocalBackupAsync(string relativePath, string backupFileName)
    {
        // Guard against path traversal
        if (string.IsNullOrEmpty(backupFileName) || backupFileName.Contains('/') || backupFileName.Contains('\\') || backupFileName.Contains(".."))
            return "Restore failed: invalid backup file name";

        var rootPath = GetRootPath();
        var serverPath = PathNormalizer.SafeCombine(rootPath, relativePath);
        if (serverPath == null)
        {
            _logger.LogWarning("Unsafe path requested: {Path}", relativePath);
            return "Restore failed: invalid server path";
        }
        // The name checks above keep this path directly inside the server's Backups folder.
        var backupFilePath = Path.Combine(serverPath, "Backups", backupFileName);

        if (!File.Exists(backupFilePath))
            return "Restore failed: backup file not found";

        // The file stream stays open until RestoreFromStreamAsync finishes and is disposed when
        // this method returns.
        await using var zipStream = File.OpenRead(backupFilePath);
        return await RestoreFromStreamAsync(relativePath, zipStream);
    }

    public async Task<string> RestoreFromStreamAsync(string relativePath, Stream zipStream)
    {
        var rootPath = GetRootPath();
        var serverPath = PathNormalizer.SafeCombine(rootPath, relativePath);
        if (serverPath == null)
        {
            _logger.LogWarning("Unsafe path requested: {Path}", relativePath);
            return "Restore failed: invalid server path";
        }

        if (!Directory.Exists(serverPath))
            return "Restore failed: server directory not found";

        try
        {
            // Pre-compute the resolved server root for traversal checks.
            // A crafted entry like "../../../etc/passwd" resolves outside this
            // prefix and is skipped, blocking Zip Slip attacks.
            var serverPathFull = Path.GetFullPath(serverPath) + Path.DirectorySeparatorChar;

            int extractedCount = 0;
            using (var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Because folder entries are skipped, empty folders in the archive are not
                    // recreated. Folders that hold files are created from the file paths instead.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue; // directory entry

                    var destPath = Path.GetFullPath(Path.Combine(serverPath, entry.FullName));
                    // The separator appended to the root stops a sibling from passing the prefix
                    // test: Servers/abc-old/x does not start with Servers/abc/.
                    if (!destPath.StartsWith(serverPathFull, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning("Skipped unsafe zip entry during restore: {Entry}", entry.FullName);
                        continue;
                    }

                    var dir = Path.GetDirectoryName(destPath);
                    if (dir != null)
                        Directory.CreateDirectory(dir);

                    await using var entryStream = entry.Open();
                    // File.Create overwrites existing files. Files in the server folder that the
                    // archive lacks are left untouched, and if an entry fails midway the files
                    // already written stay in place.
                    await using var fileStream = File.Create(destPath);
                    await entryStream.CopyToAsync(fileStream);
                    extractedCount++;
                }
            }

            _logger.LogInformation("Restored {Count} files into {Path}", extractedCount, serverPath);
            return $"Restore completed: {extractedCount} files restored";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore backup into {Path}", serverPath);
            return $"Restore failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Prunes the oldest .zip backups in <paramref name="backupsDir"/> so that at most
    /// <c>Node:MaxBackupsPerServer</c> remain. Runs after each new backup is written.
    /// </summary>
    private void PruneOldBackups(string backupsDir)
    {
        // GetValue falls back to 48 when the key is absent. Zero or a negative value turns pruning
        // off.
        var max = _config.GetValue<int>("Node:MaxBackupsPerServer", 48);
        if (max <= 0)
            return;

        try
        {
            var files = new DirectoryInfo(backupsDir)
                .GetFiles("*.zip")
                .OrderBy(f => f.LastWriteTimeUtc)
                .ToArray();

            // With the default limit of 48 and 50 archives, excess is 2, so the two archives with
            // the oldest write times are deleted. Every .zip in the folder counts, whatever its
            // name.
            var excess = files.Length - max;
            if (excess <= 0)
                return;

            foreach (var file in files.Take(excess))
            {
                file.Delete();
                _logger.LogInformation("Pruned old backup (limit={Limit}): {File}", max, file.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to prune old backups in {Dir}", backupsDir);
        }
    }

    /// <summary>
    /// Picks a fixed path by OS. Unlike GetRootPath, the path it returns already ends in the
    /// servers folder itself.
    /// </summary>
    private static string GetDefaultRootPath()
    {
        return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.Windows)
            ? @"C:\GameCore\Servers"
            : "/opt/gamecore/servers";
    }
}
