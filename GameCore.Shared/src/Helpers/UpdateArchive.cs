using System.IO.Compression;

namespace GameCore.Shared.Helpers;

/// <summary>
/// Unpacks a self-update artifact (a zip of the program's folder) over the running program's folder.
/// </summary>
public static class UpdateArchive
{
    public static void ExtractOver(string zipPath, string targetDirectory)
    {
        var baseDir = Path.GetFullPath(targetDirectory);
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var dest = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
            if (!dest.StartsWith(baseDir, StringComparison.Ordinal) || string.IsNullOrEmpty(entry.Name)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // A loaded or running file cannot be overwritten in place, but it can be renamed.
            if (File.Exists(dest)) File.Move(dest, dest + ".old", overwrite: true);
            entry.ExtractToFile(dest);
        }
    }
}
