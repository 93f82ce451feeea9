/*
 * Provides SteamCMD on the node and drives app installs and updates through it.
 * EnsureSteamCmdInstalledAsync leaves a configured path alone and otherwise downloads and unpacks
 * the installer once into the steamcmd folder under the root. InstallOrUpdateAsync builds the
 * SteamCMD command line and parses its output line by line for progress, success and error
 * markers. It forwards progress to the hub when a server id is given, then reads the build id from
 * the app manifest left in the install folder. A null result covers an unsafe path, a launch or
 * read failure, and an install that produced no readable build id.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using GameCore.Shared.Helpers;
using GameCore.Shared.Interfaces;

namespace GameCore.Node.Services;

/// <summary>
/// Installs and updates Steam apps with SteamCMD: Node:SteamCmdPath when set, otherwise
/// &lt;root&gt;/steamcmd, downloaded from Valve when missing.
/// </summary>
public partial class SteamCmdService
{
    private const string LinuxDownloadUrl = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd_linux.tar.gz";
    private const string WindowsDownloadUrl = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip";

    private readonly IConfiguration _config;
    private readonly ILogger<SteamCmdService> _logger;
    private readonly HubConnectionService _hub;

    public SteamCmdService(IConfiguration config, ILogger<SteamCmdService> logger, HubConnectionService hub)
    {
        _config = config;
        _logger = logger;
        _hub = hub;
    }

    private string RootDirectory => _config["Node:RootDirectory"] ?? "/opt/GameCore";
    private string SteamCmdDirectory => Path.Combine(RootDirectory, "steamcmd");

    /// <summary>
    /// A configured Node:SteamCmdPath is used as given, without an existence check; otherwise the
    /// script or exe under the steamcmd folder is chosen by host OS.
    /// </summary>
    private string SteamCmdExecutable
    {
        get
        {
            var configured = _config["Node:SteamCmdPath"];
            if (!string.IsNullOrEmpty(configured)) return configured;
            return Path.Combine(SteamCmdDirectory, OperatingSystem.IsWindows() ? "steamcmd.exe" : "steamcmd.sh");
        }
    }

    public async Task EnsureSteamCmdInstalledAsync()
    {
        // With a configured path nothing is checked or downloaded.
        if (!string.IsNullOrEmpty(_config["Node:SteamCmdPath"]))
        {
            _logger.LogInformation("Using SteamCMD at {Path}", SteamCmdExecutable);
            return;
        }
        // The executable's presence is the only install check, so a folder that already contains
        // it is taken as installed.
        if (File.Exists(SteamCmdExecutable)) return;

        var url = OperatingSystem.IsWindows() ? WindowsDownloadUrl : LinuxDownloadUrl;
        _logger.LogInformation("SteamCMD not found; downloading {Url} into {Dir}", url, SteamCmdDirectory);
        Directory.CreateDirectory(SteamCmdDirectory);
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // The response body is streamed straight into the extractor, with no temporary file.
        await using var body = await client.GetStreamAsync(url);
        if (OperatingSystem.IsWindows())
        {
            using var archive = new ZipArchive(body);
            // Zip extraction is synchronous, so it runs on the thread pool.
            await Task.Run(() => archive.ExtractToDirectory(SteamCmdDirectory, overwriteFiles: true));
        }
        else
        {
            await using var gzip = new GZipStream(body, CompressionMode.Decompress);
            // The Linux archive is a gzip-compressed tar, decompressed on the fly while it is
            // extracted.
            await TarFile.ExtractToDirectoryAsync(gzip, SteamCmdDirectory, overwriteFiles: true);
        }
        _logger.LogInformation("SteamCMD installed at {Path}", SteamCmdExecutable);
    }

    /// <summary>
    /// Runs app_update into &lt;root&gt;/Servers/installPath; sends InstallProgress when a serverId is
    /// given. Returns the installed buildid, or null when SteamCMD failed.
    /// </summary>
    public async Task<string?> InstallOrUpdateAsync(Guid? serverId, int appId, string installPath, bool validate, bool forceWindowsPlatform, string? login = null)
    {
        // An install path that SafeCombine rejects returns null before any folder is created.
        var installDir = PathNormalizer.SafeCombine(Path.Combine(RootDirectory, "Servers"), installPath);
        if (installDir == null)
        {
            _logger.LogWarning("Unsafe install path: {Path}", installPath);
            return null;
        }
        Directory.CreateDirectory(installDir);

        var startInfo = new ProcessStartInfo(SteamCmdExecutable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // ArgumentList passes each token as its own argument, so an install folder with spaces
        // needs no quoting.
        startInfo.ArgumentList.Add("+force_install_dir");
        startInfo.ArgumentList.Add(installDir);
        if (forceWindowsPlatform)
        {
            startInfo.ArgumentList.Add("+@sSteamCmdForcePlatformType");
            startInfo.ArgumentList.Add("windows");
        }
        startInfo.ArgumentList.Add("+login");
        // A null or empty login falls back to anonymous.
        startInfo.ArgumentList.Add(string.IsNullOrEmpty(login) ? "anonymous" : login);
        startInfo.ArgumentList.Add("+app_update");
        startInfo.ArgumentList.Add(appId.ToString(CultureInfo.InvariantCulture));
        if (validate) startInfo.ArgumentList.Add("validate");
        // The tokens are added in the order SteamCMD is to run them, ending with +quit so the
        // process exits after app_update.
        startInfo.ArgumentList.Add("+quit");

        _logger.LogInformation("SteamCMD: app {AppId} into {Dir}", appId, installDir);
        await ReportAsync(serverId, 0, "Starting SteamCMD");
        var succeeded = false;
        var failed = false;
        int exitCode;
        try
        {
            using var process = Process.Start(startInfo)!;
            // Stderr is drained in the background while stdout is read, so neither pipe can fill
            // and stall SteamCMD; its text is never inspected.
            var stderr = process.StandardError.ReadToEndAsync();
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync()) != null)
            {
                _logger.LogDebug("SteamCMD: {Line}", line);
                var progress = ProgressRegex().Match(line);
                if (progress.Success)
                {
                    // The percentage is truncated toward zero, so "45.99" gives 45; the invariant
                    // culture keeps the dot as the decimal separator.
                    var pct = (int)double.Parse(progress.Groups["pct"].Value, CultureInfo.InvariantCulture);
                    await ReportAsync(serverId, pct, progress.Groups["state"].Value.Trim());
                }
                else if (line.Contains("Success! App", StringComparison.Ordinal)) succeeded = true;
                else if (line.Contains("ERROR!", StringComparison.Ordinal))
                {
                    failed = true;
                    _logger.LogWarning("SteamCMD: {Line}", line.Trim());
                }
            }
            await process.WaitForExitAsync();
            await stderr;
            exitCode = process.ExitCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Running SteamCMD ({Path}) failed", SteamCmdExecutable);
            // Launch and read failures report progress 0 with the exception message and return
            // null, so exitCode is never read on this path.
            await ReportAsync(serverId, 0, $"SteamCMD failed: {ex.Message}");
            return null;
        }

        // A success line outweighs any error line; without one, exit code 0 counts only if no
        // error line appeared. Exit 0 with an "ERROR!" line and no success line gives null, and
        // either way the manifest must yield a build id.
        var buildId = succeeded || (exitCode == 0 && !failed) ? ReadBuildId(installDir, appId) : null;
        if (buildId == null)
        {
            _logger.LogWarning("SteamCMD did not install app {AppId} (exit code {ExitCode})", appId, exitCode);
            await ReportAsync(serverId, 0, $"Install failed (exit code {exitCode})");
            return null;
        }
        _logger.LogInformation("App {AppId} installed, buildid {BuildId}", appId, buildId);
        await ReportAsync(serverId, 100, "Installed");
        return buildId;
    }

    private static string? ReadBuildId(string installDir, int appId)
    {
        // Looks for steamapps/appmanifest_<appId>.acf inside the install folder, so app 730 gives
        // appmanifest_730.acf.
        var manifest = Path.Combine(installDir, "steamapps", $"appmanifest_{appId}.acf");
        if (!File.Exists(manifest)) return null;
        var match = BuildIdRegex().Match(File.ReadAllText(manifest));
        // The first "buildid" entry in the file wins, and its quoted value is returned as text.
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Without a server id, progress is not sent and a completed task is returned.
    /// </summary>
    private Task ReportAsync(Guid? serverId, int pct, string status) =>
        serverId is { } id ? _hub.InvokeAsync(nameof(INodeClient.InstallProgress), id, pct, status) : Task.CompletedTask;

    // e.g. " Update state (0x61) downloading, progress: 45.00 (450 / 1000)"
    [GeneratedRegex(@"Update state \(0x[0-9a-fA-F]+\) (?<state>[^,]+), progress: (?<pct>[0-9.]+)")]
    private static partial Regex ProgressRegex();

    /// <summary>
    /// Matches "buildid" followed by whitespace and a quoted value; group 1 holds the value without
    /// its quotes.
    /// </summary>
    [GeneratedRegex("\"buildid\"\\s+\"([^\"]+)\"")]
    private static partial Regex BuildIdRegex();
}
