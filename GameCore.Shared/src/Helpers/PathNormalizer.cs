namespace GameCore.Shared.Helpers;

/// <summary>
/// Relative paths travel between Master and Node with forward slashes; the node turns them into
/// native paths only when it touches the disk. An empty relative path means the root itself.
/// </summary>
public static class PathNormalizer
{
    /// <summary>
    /// Joins a relative path to a root and returns the full native path, or null when the relative
    /// path is rooted or climbs out of the root (a ".." segment).
    /// </summary>
    public static string? SafeCombine(string root, string relative)
    {
        if (!IsSafePath(relative))
            return null;
        var fullRoot = Path.GetFullPath(root);
        var full = Path.GetFullPath(CombineNative(fullRoot, relative));
        // Second guard: the resolved path must be the root or lie below it.
        var rootWithSep = Path.EndsInDirectorySeparator(fullRoot) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        return full == fullRoot || full.StartsWith(rootWithSep, StringComparison.Ordinal) ? full : null;
    }

    /// <summary>
    /// True when the path is relative (no leading slash or backslash, no drive letter) and has no
    /// ".." segment. The empty path is safe.
    /// </summary>
    public static bool IsSafePath(string relative)
    {
        if (string.IsNullOrEmpty(relative))
            return true;
        var path = ToForwardSlashes(relative);
        if (path.StartsWith('/') || Path.IsPathRooted(relative) || (path.Length >= 2 && path[1] == ':'))
            return false;
        return !path.Split('/').Contains("..");
    }

    /// <summary>Both slash kinds become the platform's separator.</summary>
    public static string ToNativePath(string path) =>
        path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

    public static string ToForwardSlashes(string path) => path.Replace('\\', '/');

    /// <summary>Joins with a single "/"; an empty side yields the other one unchanged.</summary>
    public static string CombineForward(string a, string b)
    {
        a = ToForwardSlashes(a).TrimEnd('/');
        b = ToForwardSlashes(b).TrimStart('/');
        if (a.Length == 0) return b;
        if (b.Length == 0) return a;
        return a + "/" + b;
    }

    /// <summary>Joins a native base path and a relative path of either slash kind.</summary>
    public static string CombineNative(string a, string b) => Path.Combine(a, ToNativePath(b));

    /// <summary>
    /// Parent of a relative path with forward slashes: "a/b" gives "a", "a" gives "" (the root),
    /// and the root itself has no parent (null).
    /// </summary>
    public static string? GetParentPath(string relative)
    {
        var path = ToForwardSlashes(relative ?? string.Empty).Trim('/');
        if (path.Length == 0) return null;
        var slash = path.LastIndexOf('/');
        return slash < 0 ? string.Empty : path[..slash];
    }
}
