/*
 * Serves bare Git repositories on this node in three ways: smart HTTP clone, fetch and push
 * relayed to the system's git http-backend as a CGI process; read and edit calls that run git
 * plumbing commands against a resolved commit; and create, import, fork and delete of repository
 * folders. Each repository operation first maps its slug to a folder through RepoPath, which
 * rejects empty slugs, leading dots and slashes. Every git process is built by CreateGitStartInfo,
 * which captures its output and turns off terminal prompts. HTTP access is judged from the access
 * cache, and token use and successful pushes are reported to the Master over the hub.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;

namespace GameCore.Node.Services;

/// <summary>
/// Hosts bare repositories under "&lt;root&gt;/Git/&lt;slug&gt;.git": Git smart HTTP through the
/// machine's "git http-backend" (access checked against <see cref="GitAccessCacheService"/>), the
/// read and edit operations of the Master's internal Git API, and create/import/fork/delete.
/// </summary>
public class GitHttpBackendService
{
    private readonly GitAccessCacheService _access;
    private readonly HubConnectionService _hub;
    private readonly ILogger<GitHttpBackendService> _logger;
    /// <summary>
    /// Folder holding every repository; it is also passed as GIT_PROJECT_ROOT, so a PATH_INFO of
    /// "/&lt;slug&gt;.git/..." resolves inside it.
    /// </summary>
    private readonly string _root;

    public GitHttpBackendService(IConfiguration config, GitAccessCacheService access, HubConnectionService hub,
        ILogger<GitHttpBackendService> logger)
    {
        _access = access;
        _hub = hub;
        _logger = logger;
        var rootDir = config["Node:RootDirectory"] ?? "/opt/GameCore";
        _root = Path.Combine(rootDir, "Git");
    }

    public async Task EnsureGitAvailableAsync()
    {
        // A non-zero exit from "git --version" throws with git's error text. The root folder is
        // created only after git proved runnable.
        var (code, output, error) = await RunGitAsync(null, ["--version"]);
        if (code != 0) throw new InvalidOperationException("git is not available: " + error);
        Directory.CreateDirectory(_root);
        _logger.LogInformation("Git hosting ready ({Version}) at {Root}", Encoding.UTF8.GetString(output).Trim(), _root);
    }

    /// <summary>Clone URLs end in ".git", so a slug may arrive as "name.git".</summary>
    private string? RepoPath(string slug)
    {
        // For example, "tools.git" maps to "<root>/Git/tools.git". The slugs "", ".git", ".hidden"
        // and "a/b" all give null.
        if (slug.EndsWith(".git", StringComparison.Ordinal)) slug = slug[..^4];
        if (slug.Length == 0 || slug.StartsWith('.') || slug.Contains('/') || slug.Contains('\\')) return null;
        return Path.Combine(_root, slug + ".git");
    }

    private string? ExistingRepo(string slug)
    {
        var dir = RepoPath(slug);
        return dir is not null && Directory.Exists(dir) ? dir : null;
    }

    public bool RepoExists(string slug) => ExistingRepo(slug) is not null;

    // ── Smart HTTP ────────────────────────────────────────────────────────────

    public async Task HandleRequestAsync(HttpContext ctx, string slug, string gitPath)
    {
        // The suffix is stripped here too, so the access lookup and PATH_INFO below both use the
        // bare slug.
        if (slug.EndsWith(".git", StringComparison.Ordinal)) slug = slug[..^4];
        var repoDir = ExistingRepo(slug);
        if (repoDir is null) { ctx.Response.StatusCode = 404; return; }

        // A push is detected both on the ref advertisement (GET
        // info/refs?service=git-receive-pack) and on the pack upload, so the write check covers
        // both steps.
        var isPush = gitPath == "/git-receive-pack"
            || (gitPath == "/info/refs" && ctx.Request.Query["service"] == "git-receive-pack");
        // A repo with no cached access entry gives null. The check below then treats it as
        // private, because null is not equal to false.
        var access = _access.GetRepo(slug);

        // The Basic password is the token; only its hash is known here. The username is informational.
        GitAccessEntryDto? user = null;
        var token = ReadBasicPassword(ctx.Request);
        if (token is not null)
        {
            // Hashes are compared ordinally, so the cached token hashes must be lowercase hex
            // SHA-256 of the raw token.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
            user = access?.Entries.FirstOrDefault(e => e.TokenHash == hash);
            // A token that was sent but matches no entry is refused at once, even on a public
            // repo, rather than treated as anonymous.
            if (user is null) { Challenge(ctx); return; }
        }
        // Public repos are readable anonymously; everything else needs a token.
        if (user is null && (isPush || access?.IsPrivate != false)) { Challenge(ctx); return; }
        // user cannot be null here, because an anonymous push was already challenged above.
        if (isPush && user!.AccessLevel < AccessLevel.ReadWrite)
        {
            ctx.Response.StatusCode = 403;
            await ctx.Response.WriteAsync("You do not have write access to this repository");
            return;
        }
        // Token use is reported before the backend runs, so a request that later fails in git
        // still counts as a use.
        if (user is not null) await _hub.InvokeAsync("ReportGitTokenUsed", user.TokenHash);

        // http-backend is a CGI program. Request details go into environment variables and the
        // body into stdin; the response (CGI headers, a blank line, then the body) comes back on
        // stdout.
        var psi = CreateGitStartInfo(null, ["http-backend"]);
        psi.RedirectStandardInput = true;
        psi.Environment["GIT_PROJECT_ROOT"] = _root;
        // Lets http-backend serve every repository under the root, with no per-repo export marker
        // file.
        psi.Environment["GIT_HTTP_EXPORT_ALL"] = "1";
        psi.Environment["PATH_INFO"] = "/" + slug + ".git" + gitPath;
        psi.Environment["REQUEST_METHOD"] = ctx.Request.Method;
        psi.Environment["QUERY_STRING"] = ctx.Request.QueryString.Value?.TrimStart('?') ?? "";
        psi.Environment["CONTENT_TYPE"] = ctx.Request.ContentType ?? "";
        psi.Environment["REMOTE_ADDR"] = ctx.Connection.RemoteIpAddress?.ToString() ?? "";
        // The child starts with a copy of this process's environment, so an absent value is
        // removed rather than left to inherit an unrelated variable of the same name.
        SetOrRemove(psi, "CONTENT_LENGTH", ctx.Request.ContentLength?.ToString());
        SetOrRemove(psi, "REMOTE_USER", user?.Username);
        // http-backend inflates gzip request bodies itself when told the encoding.
        SetOrRemove(psi, "HTTP_CONTENT_ENCODING", ctx.Request.Headers.ContentEncoding.FirstOrDefault());
        SetOrRemove(psi, "HTTP_GIT_PROTOCOL", ctx.Request.Headers["Git-Protocol"].FirstOrDefault());

        using var process = Process.Start(psi)!;
        // stderr is drained alongside stdout so a full error pipe cannot stall the backend.
        var errorTask = process.StandardError.ReadToEndAsync();
        // The body is copied on its own task while stdout is read, since http-backend can write
        // output before it has read all input. Closing stdin marks the end of the body.
        var inputTask = Task.Run(async () =>
        {
            try { await ctx.Request.Body.CopyToAsync(process.StandardInput.BaseStream); }
            catch (IOException) { /* the backend stopped reading */ }
            finally { try { process.StandardInput.Close(); } catch (IOException) { } }
        });

        var stdout = process.StandardOutput.BaseStream;
        // Output is buffered until the blank line after the CGI headers; the last read may also
        // hold body bytes past it, which are written first below.
        var head = new MemoryStream();
        var buffer = new byte[81920];
        int headerEnd = -1, separator = 0, read;
        // The loop stops at the header end or at end of output, whichever comes first.
        while (headerEnd < 0 && (read = await stdout.ReadAsync(buffer)) > 0)
        {
            head.Write(buffer, 0, read);
            (headerEnd, separator) = FindHeaderEnd(head.GetBuffer(), (int)head.Length);
        }

        // The output ended before any blank line, so there are no CGI headers to relay; stderr is
        // logged and 500 returned.
        if (headerEnd < 0)
        {
            await process.WaitForExitAsync();
            _logger.LogError("git http-backend gave no response for {Slug}{Path}: {Error}", slug, gitPath, await errorTask);
            ctx.Response.StatusCode = 500;
            return;
        }

        // CGI headers: "Status: 404 Not Found" sets the status; the rest are response headers.
        ctx.Response.StatusCode = 200;
        // Values are trimmed, which also strips the '\r' of CRLF lines, and lines without a name
        // before a colon are skipped. For example, "Status: 404 Not Found" sets the status to 404.
        foreach (var line in Encoding.ASCII.GetString(head.GetBuffer(), 0, headerEnd).Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (name.Equals("Status", StringComparison.OrdinalIgnoreCase)) ctx.Response.StatusCode = int.Parse(value.Split(' ')[0]);
            else ctx.Response.Headers[name] = value;
        }

        // For output such as "A: b\n\nX", headerEnd is 4 and separator is 2, so the body starts at
        // offset 6.
        var bodyStart = headerEnd + separator;
        await ctx.Response.Body.WriteAsync(head.GetBuffer().AsMemory(bodyStart, (int)head.Length - bodyStart));
        await stdout.CopyToAsync(ctx.Response.Body);
        // The process exit is awaited first, then the stdin copy, then stderr, so all three tasks
        // finish before the exit code is read.
        await process.WaitForExitAsync();
        await inputTask;
        var error = await errorTask;

        // Only a clean exit on the POST pack upload with status 200 counts as a push; the GET
        // advertisement before it reports nothing.
        if (process.ExitCode != 0)
            _logger.LogWarning("git http-backend exited with {Code} for {Slug}{Path}: {Error}", process.ExitCode, slug, gitPath, error);
        else if (isPush && HttpMethods.IsPost(ctx.Request.Method) && ctx.Response.StatusCode == 200)
        {
            _logger.LogInformation("Push to {Slug} by {User}", slug, user!.Username);
            // The reported size is the total bytes of every file in the repository folder after
            // the push.
            var size = Directory.EnumerateFiles(repoDir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            await _hub.InvokeAsync("ReportGitPush", slug, user.Username, size);
        }
    }

    /// <summary>
    /// A 401 with a Basic challenge makes Git clients ask for or send credentials and retry.
    /// </summary>
    private static void Challenge(HttpContext ctx)
    {
        ctx.Response.StatusCode = 401;
        ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"GameCore Git\"";
    }

    /// <summary>
    /// Returns the text after the first colon of the decoded "user:password", so a token may itself
    /// contain colons. Bad base64 or a missing colon gives null, which the caller treats as no
    /// token.
    /// </summary>
    private static string? ReadBasicPassword(HttpRequest request)
    {
        var header = request.Headers.Authorization.FirstOrDefault();
        if (header is null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            var colon = decoded.IndexOf(':');
            return colon < 0 ? null : decoded[(colon + 1)..];
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Finds the first '\n' followed by "\n" or "\r\n", returning its index and a separator length
    /// of 2 or 3. For example, "A: b\r\n\r\nX" gives (5, 3), and the body starts at 8.
    /// </summary>
    private static (int Index, int Length) FindHeaderEnd(byte[] data, int length)
    {
        for (var i = 0; i < length - 1; i++)
        {
            if (data[i] != '\n') continue;
            if (data[i + 1] == '\n') return (i, 2);
            if (data[i + 1] == '\r' && i + 2 < length && data[i + 2] == '\n') return (i, 3);
        }
        return (-1, 0);
    }

    private static void SetOrRemove(ProcessStartInfo psi, string name, string? value)
    {
        if (string.IsNullOrEmpty(value)) psi.Environment.Remove(name);
        else psi.Environment[name] = value;
    }

    // ── Internal Git API (read) ───────────────────────────────────────────────

    /// <summary>The commit a ref names; a null or empty ref is the repo's default branch (HEAD). Null when unborn or unknown.</summary>
    private async Task<string?> ResolveCommitAsync(string repoDir, string? gitRef)
    {
        // "^{commit}" peels an annotated tag to its commit. With --verify --quiet, an unknown ref
        // or unborn HEAD just exits non-zero without output.
        var (code, output, _) = await RunGitAsync(repoDir,
            ["rev-parse", "--verify", "--quiet", (string.IsNullOrEmpty(gitRef) ? "HEAD" : gitRef) + "^{commit}"]);
        return code == 0 ? Encoding.UTF8.GetString(output).Trim() : null;
    }

    public async Task<List<GitTreeEntryDto>?> GetTreeAsync(string slug, string? gitRef, string path)
    {
        var repoDir = ExistingRepo(slug);
        if (repoDir is null) return null;
        var commit = await ResolveCommitAsync(repoDir, gitRef);
        // An unknown repo gives null, while an unborn or unknown ref gives an empty list, so
        // callers can tell the two apart.
        if (commit is null) return [];

        path = path.Trim('/');
        // "<commit>:<path>" names a subtree. With -z, records are NUL-separated and names come
        // through unquoted, even with tabs or newlines in them.
        var (code, output, _) = await RunGitAsync(repoDir, ["ls-tree", "-l", "-z", path.Length == 0 ? commit : commit + ":" + path]);
        if (code != 0) return [];

        // Each entry: "<mode> <type> <object> <size>\t<name>", size "-" for folders.
        var entries = new List<GitTreeEntryDto>();
        foreach (var record in Encoding.UTF8.GetString(output).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            var tab = record.IndexOf('\t');
            if (tab < 0) continue;
            // Folders have "-" as their size, which fails to parse and is stored as 0.
            var meta = record[..tab].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            entries.Add(new GitTreeEntryDto
            {
                Name = record[(tab + 1)..],
                Type = meta[1],
                Size = long.TryParse(meta[3], out var size) ? size : 0
            });
        }
        return entries;
    }

    public async Task<List<GitCommitDto>?> GetLogAsync(string slug, string? gitRef, int limit)
    {
        var repoDir = ExistingRepo(slug);
        if (repoDir is null) return null;
        var commit = await ResolveCommitAsync(repoDir, gitRef);
        if (commit is null) return [];

        // %x1f separates fields and %x1e ends each record, so subjects may hold spaces or tabs.
        // %aI is strict ISO 8601, which DateTimeOffset.Parse reads; records without exactly four
        // fields are dropped.
        var (code, output, _) = await RunGitAsync(repoDir, ["log", "-n", limit.ToString(), "--format=%H%x1f%an%x1f%aI%x1f%s%x1e", commit]);
        if (code != 0) return [];
        return Encoding.UTF8.GetString(output)
            .Split('\x1e', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(r => r.Split('\x1f'))
            .Where(f => f.Length == 4)
            .Select(f => new GitCommitDto
            {
                Hash = f[0],
                Author = f[1],
                Date = DateTimeOffset.Parse(f[2]).UtcDateTime,
                Message = f[3]
            })
            .ToList();
    }

    public async Task<List<GitBranchDto>?> GetBranchesAsync(string slug)
    {
        var repoDir = ExistingRepo(slug);
        if (repoDir is null) return null;
        // lstrip=2 removes "refs/heads/", so "refs/heads/feature/x" is listed as "feature/x", with
        // a tab before its commit hash.
        var (code, output, _) = await RunGitAsync(repoDir, ["for-each-ref", "--format=%(refname:lstrip=2)%09%(objectname)", "refs/heads/"]);
        if (code != 0) return [];
        return Encoding.UTF8.GetString(output)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('\t'))
            .Select(f => new GitBranchDto { Name = f[0], CommitHash = f[1] })
            .ToList();
    }

    /// <summary>The root README (a ".md" one first); null when there is none.</summary>
    public async Task<string?> GetReadmeAsync(string slug, string? gitRef)
    {
        // Only the root folder of the ref is searched, and only entries of type blob are
        // considered.
        var tree = await GetTreeAsync(slug, gitRef, "");
        var readme = tree?
            .Where(e => e.Type == "blob" && Path.GetFileNameWithoutExtension(e.Name).Equals("readme", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => !e.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();
        if (readme is null) return null;
        var file = await GetFileContentAsync(slug, gitRef, readme.Name);
        return file?.Content;
    }

    /// <summary>A file's text; Binary (with empty content) when it holds a NUL byte in its first 8000 bytes.</summary>
    public async Task<(string Content, bool Binary)?> GetFileContentAsync(string slug, string? gitRef, string path)
    {
        var repoDir = ExistingRepo(slug);
        if (repoDir is null) return null;
        var commit = await ResolveCommitAsync(repoDir, gitRef);
        if (commit is null) return null;

        var (code, output, _) = await RunGitAsync(repoDir, ["cat-file", "blob", commit + ":" + path.Trim('/')]);
        if (code != 0) return null;
        // A NUL byte within the first 8000 bytes marks the file binary, and its content is
        // returned empty.
        var binary = Array.IndexOf(output, (byte)0, 0, Math.Min(output.Length, 8000)) >= 0;
        return (binary ? "" : Encoding.UTF8.GetString(output), binary);
    }

    /// <summary>Streams a file's bytes untouched; 404 when the repo, ref or file is unknown.</summary>
    public async Task WriteFileRawAsync(HttpContext ctx, string slug, string? gitRef, string path)
    {
        var repoDir = ExistingRepo(slug);
        var commit = repoDir is null ? null : await ResolveCommitAsync(repoDir, gitRef);
        // The spec is built even when commit is null, but it is used only after the check below
        // has confirmed a commit.
        var spec = commit + ":" + path.Trim('/');
        // "cat-file -t" confirms a blob before any header is sent. A missing path or a folder
        // therefore gets a clean 404 rather than a partial stream.
        if (commit is null || Encoding.UTF8.GetString((await RunGitAsync(repoDir, ["cat-file", "-t", spec])).Output).Trim() != "blob")
        {
            ctx.Response.StatusCode = 404;
            return;
        }

        ctx.Response.ContentType = "application/octet-stream";
        // The blob is streamed straight to the response instead of being buffered in memory as
        // RunGitAsync does.
        var psi = CreateGitStartInfo(repoDir, ["cat-file", "blob", spec]);
        using var process = Process.Start(psi)!;
        var errorTask = process.StandardError.ReadToEndAsync();
        await process.StandardOutput.BaseStream.CopyToAsync(ctx.Response.Body);
        await process.WaitForExitAsync();
        await errorTask;
    }

    // ── Internal Git API (edit) ───────────────────────────────────────────────

    /// <summary>
    /// Commits one file's new content onto a branch of the bare repo, without a work tree: the
    /// blob is written, the branch's tree is read into a temporary index, the entry replaced, and
    /// a commit on top of the branch made and stored in the ref.
    /// </summary>
    public async Task<bool> CommitFileAsync(string slug, string? branch, string path, string content, string authorName, string message)
    {
        var repoDir = ExistingRepo(slug);
        if (repoDir is null) return false;
        // With no branch given, HEAD's symbolic target is used by its short name, e.g. "main".
        if (string.IsNullOrEmpty(branch))
            branch = Encoding.UTF8.GetString((await RunGitAsync(repoDir, ["symbolic-ref", "--short", "HEAD"])).Output).Trim();
        var refName = "refs/heads/" + branch;
        // A null parent means the branch is unborn, so the commit is made without a parent.
        var parent = await ResolveCommitAsync(repoDir, refName);

        // The new content is written as a blob from its UTF-8 bytes, fed through stdin.
        var (code, output, error) = await RunGitAsync(repoDir, ["hash-object", "-w", "--stdin"], Encoding.UTF8.GetBytes(content));
        if (code != 0) return Failed("hash-object", error);
        var blob = Encoding.UTF8.GetString(output).Trim();

        // Each call gets its own temporary index file, so commits running at the same time never
        // share one.
        var index = Path.Combine(Path.GetTempPath(), "gamecore-index-" + Guid.NewGuid().ToString("N"));
        var env = new Dictionary<string, string>
        {
            ["GIT_INDEX_FILE"] = index,
            ["GIT_AUTHOR_NAME"] = authorName,
            ["GIT_AUTHOR_EMAIL"] = "",
            ["GIT_COMMITTER_NAME"] = authorName,
            ["GIT_COMMITTER_EMAIL"] = ""
        };
        try
        {
            // Without a parent, the index starts empty and the commit holds only this one file.
            if (parent is not null)
            {
                (code, _, error) = await RunGitAsync(repoDir, ["read-tree", parent], env: env);
                if (code != 0) return Failed("read-tree", error);
            }
            (code, _, error) = await RunGitAsync(repoDir, ["update-index", "--add", "--cacheinfo", $"100644,{blob},{path.Trim('/')}"], env: env);
            // Mode 100644 stores a regular, non-executable file; --add allows a path that is not
            // in the tree yet, and an existing entry at that path is replaced.
            if (code != 0) return Failed("update-index", error);
            (code, output, error) = await RunGitAsync(repoDir, ["write-tree"], env: env);
            // write-tree turns the temporary index into a tree object, whose hash becomes the new
            // commit's tree.
            if (code != 0) return Failed("write-tree", error);
            var tree = Encoding.UTF8.GetString(output).Trim();

            List<string> commitArgs = ["commit-tree", tree, "-m", message];
            // The branch tip becomes the only parent, so the edit sits directly on top of it.
            if (parent is not null) commitArgs.AddRange(["-p", parent]);
            (code, output, error) = await RunGitAsync(repoDir, commitArgs, env: env);
            if (code != 0) return Failed("commit-tree", error);
            var commit = Encoding.UTF8.GetString(output).Trim();

            // The old value guards against a push that landed meanwhile; an unborn branch expects none.
            (code, _, error) = await RunGitAsync(repoDir, ["update-ref", refName, commit, parent ?? new string('0', 40)]);
            // If the branch moved since the parent was read, update-ref fails; the new commit is
            // left unreferenced and false is returned.
            if (code != 0) return Failed("update-ref", error);
            _logger.LogInformation("Committed {Path} to {Slug}:{Branch} as {Commit}", path, slug, branch, commit);
            return true;
        }
        finally
        {
            // Runs on success and on every failure. File.Delete does not throw for a missing file,
            // which covers a failure before git ever wrote the index.
            File.Delete(index);
        }

        // Logs the failing step with git's error text and returns false, so every step fails the
        // same way.
        bool Failed(string step, string stepError)
        {
            _logger.LogWarning("Commit of {Path} to {Slug} failed at {Step}: {Error}", path, slug, step, stepError);
            return false;
        }
    }

    // ── Repository management ────────────────────────────────────────────────

    public async Task<bool> CreateRepoAsync(string slug, string defaultBranch)
    {
        var repoDir = RepoPath(slug);
        if (repoDir is null) return false;
        // An existing folder counts as success, so calling this for a repo that is already there
        // changes nothing.
        if (Directory.Exists(repoDir)) return true;
        // A blank default branch becomes "main".
        if (string.IsNullOrWhiteSpace(defaultBranch)) defaultBranch = "main";

        // HEAD points at a branch that stays unborn until the first push. http.receivepack=true
        // lets http-backend accept pushes whatever REMOTE_USER is; write access is decided in
        // HandleRequestAsync.
        var ok = await RunStepsAsync(slug,
            (null, ["init", "--bare", "--quiet", repoDir]),
            (repoDir, ["symbolic-ref", "HEAD", "refs/heads/" + defaultBranch]),
            (repoDir, ["config", "http.receivepack", "true"]));
        if (ok) _logger.LogInformation("Created Git repo {Slug}", slug);
        return ok;
    }

    /// <summary>
    /// Bare clone of an http(s) repo. Credentials go only into the URL used for the clone; the
    /// stored remote is set back to the plain URL.
    /// </summary>
    public async Task<bool> ImportRepoAsync(string slug, string sourceUrl, string? username, string? password)
    {
        var repoDir = RepoPath(slug);
        // Unlike CreateRepoAsync, an existing folder makes import fail instead of succeed.
        if (repoDir is null || Directory.Exists(repoDir)) return false;
        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var source)) return false;

        var cloneUrl = sourceUrl;
        if (!string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password))
            cloneUrl = $"{source.Scheme}://{Uri.EscapeDataString(username ?? "")}:{Uri.EscapeDataString(password ?? "")}@{source.Authority}{source.PathAndQuery}";

        var ok = await RunStepsAsync(slug,
            (null, ["clone", "--bare", "--quiet", cloneUrl, repoDir]),
            (repoDir, ["remote", "set-url", "origin", sourceUrl]),
            (repoDir, ["config", "http.receivepack", "true"]));
        if (ok) _logger.LogInformation("Imported Git repo {Slug}", slug);
        return ok;
    }

    public async Task<bool> ForkRepoAsync(string sourceSlug, string slug)
    {
        var sourceDir = ExistingRepo(sourceSlug);
        // The fork is cloned from the source's local folder; removing origin afterwards leaves the
        // fork with no link to its source.
        var repoDir = RepoPath(slug);
        if (sourceDir is null || repoDir is null || Directory.Exists(repoDir)) return false;

        var ok = await RunStepsAsync(slug,
            (null, ["clone", "--bare", "--quiet", sourceDir, repoDir]),
            (repoDir, ["remote", "remove", "origin"]),
            (repoDir, ["config", "http.receivepack", "true"]));
        if (ok) _logger.LogInformation("Forked Git repo {Source} to {Slug}", sourceSlug, slug);
        return ok;
    }

    /// <summary>
    /// Runs synchronously and returns completed tasks. An invalid slug gives false; a folder that
    /// is already gone counts as deleted.
    /// </summary>
    public Task<bool> DeleteRepoAsync(string slug)
    {
        var repoDir = RepoPath(slug);
        if (repoDir is null) return Task.FromResult(false);
        if (!Directory.Exists(repoDir)) return Task.FromResult(true);
        try
        {
            // Git writes its objects read-only, which Windows refuses to delete.
            foreach (var file in Directory.EnumerateFiles(repoDir, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(repoDir, recursive: true);
            _logger.LogInformation("Deleted Git repo {Slug}", slug);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete Git repo {Slug}", slug);
            return Task.FromResult(false);
        }
    }

    /// <summary>Runs the steps in order; on the first failure the half-made repo is removed.</summary>
    private async Task<bool> RunStepsAsync(string slug, params (string? GitDir, string[] Args)[] steps)
    {
        // Steps run one after another, each in the folder given with it; null means no --git-dir,
        // as init and clone need.
        foreach (var (gitDir, args) in steps)
        {
            var (code, _, error) = await RunGitAsync(gitDir, args);
            if (code == 0) continue;
            _logger.LogError("git {Command} failed for {Slug}: {Error}", args[0], slug, error.Trim());
            // Removes what earlier steps left behind, so a retry with the same slug is not stopped
            // by an existing folder.
            await DeleteRepoAsync(slug);
            return false;
        }
        return true;
    }

    // ── Process helpers ───────────────────────────────────────────────────────

    private static ProcessStartInfo CreateGitStartInfo(string? gitDir, IEnumerable<string> args)
    {
        // Arguments are passed as a list with no shell, so slugs, URLs and messages reach git as
        // single arguments with no quoting.
        var psi = new ProcessStartInfo("git")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // --git-dir points git at the bare repository without changing the working directory.
        if (gitDir is not null) psi.ArgumentList.Add("--git-dir=" + gitDir);
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        // Never wait on a terminal prompt (e.g. an import URL that wants credentials).
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        return psi;
    }

    private static async Task<(int ExitCode, byte[] Output, string Error)> RunGitAsync(string? gitDir, IEnumerable<string> args,
        byte[]? input = null, Dictionary<string, string>? env = null)
    {
        var psi = CreateGitStartInfo(gitDir, args);
        // stdin is redirected only when there is input to send; otherwise git inherits no pipe to
        // wait on.
        psi.RedirectStandardInput = input is not null;
        if (env is not null)
            foreach (var (name, value) in env) psi.Environment[name] = value;

        using var process = Process.Start(psi)!;
        // stdout and stderr are drained while input is written, so large output cannot fill a pipe
        // and block git.
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = new MemoryStream();
        var outputTask = process.StandardOutput.BaseStream.CopyToAsync(output);
        if (input is not null)
        {
            await process.StandardInput.BaseStream.WriteAsync(input);
            // Closing stdin ends the input, which "hash-object --stdin" needs before it will print
            // the hash.
            process.StandardInput.Close();
        }
        // All of stdout is collected before waiting for the exit, so the returned bytes are
        // complete.
        await outputTask;
        await process.WaitForExitAsync();
        return (process.ExitCode, output.ToArray(), await errorTask);
    }
}
