/*
 * Blazor page at /servers that lists the nodes and game servers the signed-in user may see, and
 * runs create, install, start, stop, update and delete actions through ServerService. On
 * initialization it reads the user's id and roles, starts a three-second PeriodicTimer loop that
 * reloads data, and subscribes to DownloadTracker completion events; Dispose undoes all three.
 * LoadData filters nodes and servers by role and runs after the first render, on every tick and
 * after each action. The create and update modals keep separate field sets, and a repository
 * download started from either is finished by HandleDownloadComplete when the tracker reports it.
 */
using GameCore.Master.Components.Pages.Servers;
using GameCore.Master.Models;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using GameCore.Shared.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;

namespace GameCore.Master.Components.Pages.Servers;

[Authorize]
[Route("/servers")]
public partial class ServerList : ComponentBase, IDisposable
{
    [Inject] private NodeService NodeService { get; set; } = null!;
    [Inject] private ServerService ServerService { get; set; } = null!;
    [Inject] private DownloadTrackerService DownloadTracker { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private LicensingService LicensingService { get; set; } = null!;
    [Inject] private AuthService AuthService { get; set; } = null!;
    /// <summary>
    /// True for both Admin and NodeAdmin, so both take the admin branch in LoadData.
    /// </summary>
    private bool _isAdmin = false;
    /// <summary>
    /// True only for a NodeAdmin who is not also Admin; a user holding both roles is treated as a
    /// full admin and sees everything.
    /// </summary>
    private bool _isNodeAdmin = false;
    /// <summary>
    /// Stays Guid.Empty when the NameIdentifier claim is missing or is not a GUID.
    /// </summary>
    private Guid _currentUserId = Guid.Empty;

    private List<NodeDto> _nodes = [];
    private List<ServerDto> _servers = [];

    // Create modal state
    private bool _showModal;
    /// <summary>
    /// Bound to a select, so it holds the node Guid as text; it is compared with n.Id.ToString()
    /// and parsed with Guid.Parse where it is used.
    /// </summary>
    private string _selectedNodeId = "";
    /// <summary>
    /// Either a catalog game id or the literal "custom", which is sent to the server as a null
    /// GameId.
    /// </summary>
    private string _selectedGameId = "";
    private string _newServerName = "";
    private string _newServerPath = "";
    private string _newServerExe = "";
    private string _newServerArgs = "";
    private bool _newServerAutoStart = false;
    private bool _newServerForceWindows = false;
    private bool _installGame = true;
    /// <summary>
    /// Used as the Steam app id only when the selected game id is not found in GameCatalog.
    /// </summary>
    private int _customSteamAppId = 0;

    // Update modal state
    private bool _showUpdateModal;
    /// <summary>
    /// Guid.Empty means no update modal is active; ConfirmUpdate and the download-complete handler
    /// check this.
    /// </summary>
    private Guid _serverToUpdateId;
    private string _serverToUpdateName = "";
    private string _serverToUpdateGameId = "";
    private string _updateSelectedVersion = "";
    private string _updateDownloadUrl = "";
    private string _updateDownloadStatus = "";
    private bool _isUpdateDownloading = false;
    /// <summary>
    /// Versions for the update modal, kept apart from _availableVersions, which serves the create
    /// modal.
    /// </summary>
    private List<string> _updateAvailableVersions = [];

    private List<string> _availableVersions = [];
    private bool _isDownloading = false;
    private string _selectedVersion = "";
    private string _downloadUrl = "";
    private string _downloadStatus = "";

    private string? _errorMessage;

    // Derived properties
    private GameDefinition? _selectedGame => GameCatalog.GetById(_selectedGameId);
    /// <summary>
    /// Example: "custom" with app id 0 hides the install option, "custom" with 740 shows it, and
    /// any non-empty catalog id shows it.
    /// </summary>
    private bool _showInstallOption => 
        (!string.IsNullOrEmpty(_selectedGameId) && _selectedGameId != "custom") ||
        (_selectedGameId == "custom" && _customSteamAppId > 0);

    /// <summary>
    /// Only checks for non-blank text; a node id that is not a valid GUID still passes and fails
    /// later in Guid.Parse inside CreateServer.
    /// </summary>
    private bool CanCreateServer =>
        !string.IsNullOrWhiteSpace(_selectedNodeId) &&
        !string.IsNullOrWhiteSpace(_newServerName) &&
        !string.IsNullOrWhiteSpace(_newServerExe);

    /// <summary>
    /// Roles and user id are set before the timer starts, because every LoadData call depends on
    /// them to filter.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        if (user?.Identity?.IsAuthenticated == true)
        {
            var idStr = user.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            if (Guid.TryParse(idStr, out var id)) _currentUserId = id;

            _isAdmin = user.IsInRole("Admin") || user.IsInRole("NodeAdmin");
            _isNodeAdmin = user.IsInRole("NodeAdmin") && !user.IsInRole("Admin");
        }

        _timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        // Fire-and-forget: the loop runs until Dispose cancels the token, and its own catch blocks
        // keep exceptions from escaping unobserved.
        _ = RunTimer();

        // Subscribe to download complete events
        DownloadTracker.OnDownloadComplete += HandleDownloadComplete;
    }

    /// <summary>
    /// The tracker may raise this event off the renderer's context, so all state changes run inside
    /// InvokeAsync. The create branch matches on game id alone, so a finished download for the same
    /// game on another node also ends the create modal's wait.
    /// </summary>
    private void HandleDownloadComplete(string gameId, string fileName, bool success, string? error)
    {
        _ = InvokeAsync(async () =>
        {
            // Handle Create Modal
            if (_isDownloading && _selectedGameId == gameId)
            {
                _isDownloading = false;
                _downloadStatus = success ? "Download Complete!" : "Error: " + (error ?? "Unknown error");
                if (success)
                {
                    await RefreshVersions();
                    _selectedVersion = fileName;
                }
                StateHasChanged();
            }

            // Handle Update Modal
            if (_isUpdateDownloading && _serverToUpdateId != Guid.Empty)
            {
                var server = _servers.FirstOrDefault(s => s.Id == _serverToUpdateId);
                // Check either GameId or Executable/SteamAppId if GameId is not set (fallback)
                var serverGameId = server?.GameId ?? 
                                   (server?.SteamAppId > 0 ? GameCatalog.GetBySteamAppId(server.SteamAppId.Value)?.Id : null) ??
                                   (server?.Executable != null ? GameCatalog.Games.FirstOrDefault(g => g.SteamAppId == 0 && (g.DefaultExecutable == server.Executable || g.DefaultExecutableWindows == server.Executable))?.Id : null);
                
                if (server != null && serverGameId == gameId)
                {
                    _isUpdateDownloading = false;
                    _updateDownloadStatus = success ? "Download Complete!" : "Error: " + (error ?? "Unknown error");
                    if (success)
                    {
                        await RefreshUpdateVersions();
                        _updateSelectedVersion = fileName;
                    }
                    StateHasChanged();
                }
            }
        });
    }

    private PeriodicTimer? _timer;
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Each tick reloads data and re-renders through InvokeAsync, because the loop does not run on
    /// the renderer's context. Cancelling _cts makes WaitForNextTickAsync throw
    /// OperationCanceledException, which ends the loop quietly.
    /// </summary>
    private async Task RunTimer()
    {
        try
        {
            while (_timer is not null && await _timer.WaitForNextTickAsync(_cts.Token))
            {
                // A failed refresh is logged and the next tick tries again.
                try
                {
                    await LoadData();
                    await InvokeAsync(StateHasChanged);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.LogError(ex, "Refreshing the server list failed");
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Unsubscribing comes first so no completion event reaches a disposed page. The token is
    /// cancelled before the timer and source are disposed, so the pending wait in RunTimer ends by
    /// cancellation.
    /// </summary>
    public void Dispose()
    {
        if (DownloadTracker != null)
        {
            DownloadTracker.OnDownloadComplete -= HandleDownloadComplete;
        }
        _cts.Cancel();
        _timer?.Dispose();
        _cts.Dispose();
    }

    /// <summary>
    /// The first load happens here rather than in OnInitializedAsync, so the page renders once
    /// before the service calls finish; the timer then keeps the lists current.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await LoadData();
            StateHasChanged();
        }
    }

    private async Task LoadData()
    {
        var allNodes = await NodeService.GetAllNodesAsync();
        if (_isNodeAdmin && _currentUserId != Guid.Empty)
        {
            // A NodeAdmin sees only assigned nodes; everyone else, including plain users, gets the
            // full node list.
            var assignedNodeIds = (await AuthService.GetAssignedNodeIdsAsync(_currentUserId)).ToHashSet();
            _nodes = allNodes.Where(n => assignedNodeIds.Contains(n.Id)).ToList();
        }
        else
        {
            _nodes = allNodes;
        }

        var allServers = await ServerService.GetAllServersAsync();
        if (_isAdmin)
        {
            // A node admin sees only the servers on the nodes assigned to them.
            _servers = _isNodeAdmin ? allServers.Where(s => _nodes.Any(n => n.Id == s.NodeId)).ToList() : allServers;
        }
        else
        {
            // Non-admin users see only servers assigned to them directly, whatever node they are
            // on.
            var assignedIds = await AuthService.GetAssignedServerIdsAsync(_currentUserId);
            _servers = allServers.Where(s => assignedIds.Contains(s.Id)).ToList();
        }

    }

    /// <summary>
    /// Resets every create-modal field so values from an earlier attempt do not carry over into a
    /// new server.
    /// </summary>
    private void ShowCreateModal()
    {
        _showModal = true;
        _errorMessage = null;
        _newServerAutoStart = false;
        _selectedNodeId = "";
        _selectedGameId = "";
        _newServerName = "";
        _newServerPath = "";
        _newServerExe = "";
        _newServerArgs = "";
        _newServerForceWindows = false;
        _installGame = true;
        _customSteamAppId = 0;
        _selectedVersion = "";
        _downloadUrl = "";
        _downloadStatus = "";
        _availableVersions.Clear();
    }

    private void CloseModal()
    {
        _showModal = false;
    }

    /// <summary>
    /// Versions need both a node and a game, so choosing a game before a node only clears the list;
    /// OnNodeChanged loads it once the node is picked.
    /// </summary>
    private async Task OnGameChanged()
    {
        var game = GameCatalog.GetById(_selectedGameId);
        if (game != null && !string.IsNullOrEmpty(_selectedNodeId))
        {
            await RefreshVersions(); // Refresh versions whenever game changes
        }
        else
        {
            _availableVersions.Clear();
        }

        if (game != null)
        {
            _newServerExe = GetDefaultExecutable(game);
            _newServerArgs = game.DefaultArguments;
            // An empty path is later trimmed and sent as-is to CreateServerAsync.
            _newServerPath = ""; // Clear path, let server auto-generate
        }
        else
        {
            _newServerExe = "";
            _newServerArgs = "";
            _newServerPath = "";
        }
    }

    /// <summary>
    /// Both the version list and the executable depend on the node, so both are recomputed when it
    /// changes.
    /// </summary>
    private async Task OnNodeChanged()
    {
        if (!string.IsNullOrEmpty(_selectedGameId))
        {
            await RefreshVersions(); // Refresh versions whenever node changes
            // Re-evaluate default executable based on new node OS
            var game = GameCatalog.GetById(_selectedGameId);
            if (game != null)
            {
                _newServerExe = GetDefaultExecutable(game);
            }
        }
    }

    /// <summary>
    /// Example: a Linux node with force-Windows off gives DefaultExecutable; turning force-Windows
    /// on, or picking a Windows node, gives DefaultExecutableWindows. With no node matched, the
    /// node's OS check is false and only the force flag decides.
    /// </summary>
    private string GetDefaultExecutable(GameDefinition game)
    {
        var node = _nodes.FirstOrDefault(n => n.Id.ToString() == _selectedNodeId);
        var useWindows = _newServerForceWindows || (node?.OS == OperatingSystemType.Windows);

        return useWindows ? game.DefaultExecutableWindows : game.DefaultExecutable;
    }

    private void OnForceWindowsChanged()
    {
        var game = GameCatalog.GetById(_selectedGameId);
        if (game != null)
        {
            _newServerExe = GetDefaultExecutable(game);
        }
    }

    private async Task CreateServer()
    {
        // Guards against a call made while the button state is stale; the same check drives the
        // UI.
        if (!CanCreateServer) return;
        _errorMessage = null;

        try
        {
            var game = GameCatalog.GetById(_selectedGameId);
            // Example: a catalog game with app id 740 sends 740; the "custom" entry, not found in
            // the catalog, sends _customSteamAppId.
            var steamAppId = game?.SteamAppId ?? _customSteamAppId;

            var server = await ServerService.CreateServerAsync(
                Guid.Parse(_selectedNodeId),
                _newServerName.Trim(),
                _newServerPath.Trim(),
                _newServerExe.Trim(),
                _newServerArgs.Trim(),
                steamAppId,
                _newServerAutoStart,
                _selectedGameId == "custom" ? null : _selectedGameId,
                string.IsNullOrWhiteSpace(_selectedVersion) ? null : _selectedVersion,
                _newServerForceWindows
            );

            if (_installGame)
            {
                // Install runs only after creation succeeds, with validate set, using the id
                // returned for the new server.
                await ServerService.InstallServerAsync(server.Id, validate: true);
            }

            CloseModal();
            await LoadData();
        }
        catch (InvalidOperationException ex)
        {
            _errorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _errorMessage = "DEPLOYMENT_FAILED: " + ex.Message;
        }
    }

    private async Task InstallServer(Guid serverId)
    {
        await ServerService.InstallServerAsync(serverId);
        await LoadData();
    }

    private async Task StartServer(Guid serverId)
    {
        await ServerService.StartServerAsync(serverId);
        await LoadData();
    }

    private async Task StopServer(Guid serverId)
    {
        await ServerService.StopServerAsync(serverId);
        await LoadData();
    }

    // Delete modal state
    private bool _showDeleteModal;
    private Guid _serverToDeleteId;
    private string _serverToDeleteName = "";

    /// <summary>
    /// Only opens the confirmation modal; ConfirmDelete does the actual removal.
    /// </summary>
    private void DeleteServer(Guid serverId)
    {
        var server = _servers.FirstOrDefault(s => s.Id == serverId);
        if (server != null)
        {
            _serverToDeleteId = serverId;
            _serverToDeleteName = server.Name;
            _showDeleteModal = true;
        }
    }

    [Inject] private ILogger<ServerList> Logger { get; set; } = default!;

    /// <summary>
    /// The modal is shown before versions are fetched, so it renders at once and its list fills in
    /// after the awaited call.
    /// </summary>
    private async Task ShowUpdateModal(ServerDto server)
    {
        Logger.LogInformation("Opening Update Modal for server {ServerName} ({ServerId})", server.Name, server.Id);
        Logger.LogInformation("Server details: NodeId={NodeId}, GameId={GameId}, InstalledVersion={Version}", server.NodeId, server.GameId, server.InstalledVersion);

        _serverToUpdateId = server.Id;
        _serverToUpdateName = server.Name;
        // Pre-selects the currently installed version, or nothing if none is recorded.
        _updateSelectedVersion = server.InstalledVersion ?? "";
        _updateDownloadUrl = "";
        _updateDownloadStatus = "";
        _isUpdateDownloading = false;
        _serverToUpdateGameId = "";
        _showUpdateModal = true;

        var gameId = server.GameId;
        if (string.IsNullOrEmpty(gameId))
        {
            // Try to resolve from SteamAppId
            if (server.SteamAppId > 0)
            {
                var game = GameCatalog.GetBySteamAppId(server.SteamAppId.Value);
                gameId = game?.Id;
            }
            // Try to resolve from Executable if no AppId (fallback)
            else if (!string.IsNullOrEmpty(server.Executable))
            {
                // Find game definition where DefaultExecutable matches, specific to "Custom/Non-Steam" games
                var game = GameCatalog.Games.FirstOrDefault(g =>
                    g.SteamAppId == 0 &&
                    (g.DefaultExecutable == server.Executable || g.DefaultExecutableWindows == server.Executable));
                
                gameId = game?.Id;
            }

            if (gameId != null)
            {
                 Logger.LogInformation("Resolved missing GameId to: {ResolvedGameId}", gameId);
            }
        }

        if (gameId != null)
        {
            _serverToUpdateGameId = gameId;
            Logger.LogInformation("Fetching available versions for GameId: {GameId}", gameId);
            _updateAvailableVersions = await ServerService.GetAvailableVersionsAsync(server.NodeId, gameId);
            Logger.LogInformation("Fetched {Count} versions", _updateAvailableVersions.Count);
        }
        else
        {
            Logger.LogWarning("Server has no GameId and could not resolve one! Skipping version fetch.");
            _updateAvailableVersions.Clear();
        }
    }

    private void CloseUpdateModal()
    {
        _showUpdateModal = false;
        _serverToUpdateId = Guid.Empty;
    }

    /// <summary>
    /// The selected version is written into the cached DTO and saved with the settings call before
    /// the update is requested; the reload then replaces the cached list.
    /// </summary>
    private async Task ConfirmUpdate()
    {
        if (_serverToUpdateId == Guid.Empty) return;

        var server = _servers.FirstOrDefault(s => s.Id == _serverToUpdateId);
        if (server != null)
        {
            // Update the InstalledVersion field
            server.InstalledVersion = _updateSelectedVersion;
            await ServerService.UpdateServerSettingsAsync(server.Id, server); // Save version change

            await ServerService.UpdateServerAsync(server.Id);
            await LoadData();
        }
        CloseUpdateModal();
    }

    private async Task RefreshUpdateVersions()
    {
         // Does nothing if the server has left _servers since the modal opened, for example after
         // a reload that filtered it out.
         var server = _servers.FirstOrDefault(s => s.Id == _serverToUpdateId);
         if (server != null && !string.IsNullOrEmpty(_serverToUpdateGameId))
         {
             _updateAvailableVersions = await ServerService.GetAvailableVersionsAsync(server.NodeId, _serverToUpdateGameId);
             StateHasChanged();
         }
    }

    private async Task DownloadUpdateToRepo()
    {
        var server = _servers.FirstOrDefault(s => s.Id == _serverToUpdateId);
        if (server == null || string.IsNullOrEmpty(_updateDownloadUrl)) return;

        _isUpdateDownloading = true;
        _updateDownloadStatus = "Downloading...";
        StateHasChanged();
        // Yields for 100 ms so the "Downloading..." status renders before the download request is
        // awaited.
        await Task.Delay(100); // Force render

        // Falls back to the server's own GameId, and to "custom" when that is also null.
        var gameId = string.IsNullOrEmpty(_serverToUpdateGameId) ? (server.GameId ?? "custom") : _serverToUpdateGameId;

        var result = await ServerService.DownloadToRepositoryAsync(server.NodeId, gameId, _updateDownloadUrl);
        // On this exact reply the downloading flag stays set until HandleDownloadComplete clears
        // it; any other reply is shown as the status and clears the flag here.
        if (result == "Download started")
        {
            // Completion is reported through DownloadTracker
            return; 
        }
        
        _updateDownloadStatus = result;
        _isUpdateDownloading = false;
    }

    private void CloseDeleteModal()
    {
        _showDeleteModal = false;
        _serverToDeleteId = Guid.Empty;
        _serverToDeleteName = "";
    }

    private async Task ConfirmDelete()
    {
        if (_serverToDeleteId != Guid.Empty)
        {
            await ServerService.DeleteServerAsync(_serverToDeleteId);
            await LoadData();
        }
        CloseDeleteModal();
    }

    /// <summary>
    /// On success only the cached DTO is changed, with no reload; on failure a reload restores the
    /// value the service actually holds.
    /// </summary>
    private async Task ToggleAutoStart(ServerDto server, bool newValue)
    {
        var success = await ServerService.UpdateServerConfigAsync(server.Id, newValue);
        if (success)
        {
            server.AutoStart = newValue; // Update local state
        }
        else
        {
            await LoadData(); // Revert if failed
        }
    }

    private async Task RefreshVersions()
    {
        if (string.IsNullOrEmpty(_selectedNodeId) || string.IsNullOrEmpty(_selectedGameId)) return;
        // Guid.Parse throws if the node id text is not a GUID; the callers do not catch it.
        _availableVersions = await ServerService.GetAvailableVersionsAsync(Guid.Parse(_selectedNodeId), _selectedGameId);
        StateHasChanged();
    }

    private async Task DownloadToRepo()
    {
        // Needs node, game and URL; any missing value leaves the state unchanged.
        if (string.IsNullOrEmpty(_selectedNodeId) || string.IsNullOrEmpty(_selectedGameId) || string.IsNullOrEmpty(_downloadUrl)) return;

        _isDownloading = true;
        _downloadStatus = "Downloading...";
        StateHasChanged();
        await Task.Yield(); // Force UI update

        // As in the update modal, "Download started" leaves _isDownloading set for the completion
        // event to clear, while any other reply is shown directly.
        var result = await ServerService.DownloadToRepositoryAsync(Guid.Parse(_selectedNodeId), _selectedGameId, _downloadUrl);
        if (result == "Download started")
        {
            // Completion is reported through DownloadTracker
            return;
        }

        _downloadStatus = result;
        _isDownloading = false;
    }
}
