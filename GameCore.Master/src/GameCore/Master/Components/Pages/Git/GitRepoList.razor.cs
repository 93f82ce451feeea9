/*
 * Shows the signed-in user's Git repositories as a searchable list of cards, with summary stat
 * cards and four modals: create, import, webhook settings and delete. OnInitializedAsync reads the
 * user id from the authentication claims. LoadData then fills the repository and node lists. Each
 * modal's confirm action calls a service, closes its modal and calls LoadData again, so the page
 * shows the server's state rather than patching the local list. Starring is the exception: it
 * adjusts the card in place. The markup is built by hand in BuildRenderTree. Form inputs are bound
 * to private fields through EventCallback binders, and each modal's visibility follows a boolean
 * flag.
 */
using GameCore.Master.Components.Shared;
using GameCore.Master.Models;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using System.Text.RegularExpressions;

namespace GameCore.Master.Components.Pages.Git;

/// <summary>
/// The render-mode attribute applied here is the private nested class at the end of this file. It
/// returns RenderMode.InteractiveServer, so every click and binder callback runs on the server
/// circuit.
/// </summary>
[Route("/git")]
[InteractiveServerRenderMode]
public class GitRepoList : ComponentBase
{
    /// <summary>
    /// These are filled in by dependency injection before OnInitializedAsync runs. The default!
    /// initializer only silences nullable warnings.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private NodeService NodeService { get; set; } = default!;
    [Inject] private GitRepoService GitRepoService { get; set; } = default!;

    /// <summary>
    /// Holds the list returned by the latest LoadData. The stat cards count over this whole list,
    /// while the cards below use FilteredRepos.
    /// </summary>
    private List<GitRepoDto> _repos = [];
    private List<NodeDto> _nodes = [];
    /// <summary>
    /// Set only in OnInitializedAsync. It is passed to the list, create, import and star calls, but
    /// not to the webhook or delete calls.
    /// </summary>
    private Guid _currentUserId;
    /// <summary>
    /// Starts as true so the first render, before any data has arrived, shows the loading text
    /// instead of the empty-state message.
    /// </summary>
    private bool _loading = true;
    private string _search = "";

    /// <summary>
    /// State of the create modal. _newNodeId holds the selected option's string value and is parsed
    /// as a Guid only in CreateRepo.
    /// </summary>
    private bool _showCreateModal;
    private string _newName = "";
    private string _newNodeId = "";
    private string _newDescription = "";
    private string _newDefaultBranch = "main";
    private bool _newIsPrivate = true;
    private string _createError = "";

    /// <summary>
    /// State of the webhook modal. _notifyOnPushStr uses the select's option values: "true",
    /// "false", or "" for no per-repo setting.
    /// </summary>
    private bool _showWebhookModal;
    private GitRepoDto? _webhookTarget;
    private string _webhookUrl = "";
    private string _notifyOnPushStr = "";

    /// <summary>
    /// _deleteTarget is the repo the delete modal acts on. CloseDeleteModal clears it.
    /// </summary>
    private bool _showDeleteModal;
    private GitRepoDto? _deleteTarget;

    /// <summary>
    /// State of the import modal. Every field, including the credentials, is reset each time
    /// OpenImportModal runs.
    /// </summary>
    private bool _showImportModal;
    private string _importName = "";
    private string _importNodeId = "";
    private string _importDescription = "";
    private string _importSourceUrl = "";
    private string _importUsername = "";
    private string _importPassword = "";
    private bool _importIsPrivate = true;
    private string _importError = "";

    /// <summary>
    /// Recomputed on every access, and BuildRenderTree reads it twice (Any, then foreach). It does
    /// a case-insensitive substring match on name or description, and a null description counts as
    /// empty. For example, "craft" matches "Minecraft-Plugins". A blank or whitespace-only search
    /// returns the whole list.
    /// </summary>
    private IEnumerable<GitRepoDto> FilteredRepos =>
        string.IsNullOrWhiteSpace(_search) ? _repos
        : _repos.Where(r => r.Name.Contains(_search, StringComparison.OrdinalIgnoreCase)
            || (r.Description ?? "").Contains(_search, StringComparison.OrdinalIgnoreCase));

    protected override async Task OnInitializedAsync()
    {
        var claim = (await AuthStateProvider.GetAuthenticationStateAsync()).User
            .FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // The authentication state carries the user over the circuit too. A claim that is missing
        // or not a Guid denies the page instead of passing Guid.Empty to every service call.
        if (!Guid.TryParse(claim, out _currentUserId)) { Navigation.NavigateTo("/403"); return; }

        // Reached only when the claim parsed as a Guid, so every service call gets a real user id.
        await LoadData();
    }

    /// <summary>
    /// Fetches repos first, then nodes, one after the other. If either call throws, the exception
    /// propagates and _loading is never reset to false.
    /// </summary>
    private async Task LoadData()
    {
        _loading = true;
        _repos = await GitRepoService.GetAllAsync(_currentUserId);
        _nodes = await NodeService.GetAllNodesAsync();
        _loading = false;
    }

    /// <summary>
    /// The slug goes into the path unchanged.
    /// </summary>
    private void GoToRepo(string slug) => Navigation.NavigateTo($"/git/{slug}");

    // ── Create ────────────────────────────────────────────────────────────
    private void OpenCreateModal()
    {
        // Resets every field, including the "main" branch and the private default, so a cancelled
        // draft does not reappear the next time the modal opens.
        _newName = ""; _newNodeId = ""; _newDescription = "";
        _newDefaultBranch = "main"; _newIsPrivate = true; _createError = "";
        _showCreateModal = true;
    }

    /// <summary>
    /// Only hides the modal. The field values stay until the next OpenCreateModal.
    /// </summary>
    private void CloseCreateModal() => _showCreateModal = false;

    private async Task CreateRepo()
    {
        // Whitespace-only input fails this check. The node id is empty while the "Choose target
        // node..." placeholder is selected.
        if (string.IsNullOrWhiteSpace(_newName) || string.IsNullOrWhiteSpace(_newNodeId))
        {
            _createError = "Name and node are required.";
            return;
        }

        // Slug rule: lower-case and trim, turn each run of characters outside a-z, 0-9 and '-'
        // into one hyphen, then strip hyphens from both ends. Example: " My Cool_Plugin! " becomes
        // "my cool_plugin!", then "my-cool-plugin-", then "my-cool-plugin". Letters outside ASCII,
        // such as "é", become hyphens. A name made only of symbols gives an empty slug.
        var slug = Regex.Replace(_newName.ToLowerInvariant().Trim(), @"[^a-z0-9-]+", "-").Trim('-');

        // _newNodeId can only be empty (rejected above) or an option value written by
        // RenderNodeSelect from a node id, so Guid.Parse receives an id string. Only the name is
        // trimmed; the description and branch are sent as typed.
        var repo = await GitRepoService.CreateAsync(
            Guid.Parse(_newNodeId), _newName.Trim(), slug, _newDescription,
            _newDefaultBranch, _newIsPrivate, _currentUserId);

        // A null result leaves the modal open with the user's input intact and shows the message
        // through RenderError.
        if (repo is null)
        {
            _createError = "Failed to create repository - name may already be taken.";
            return;
        }

        // The modal is closed before the reload, so it is already hidden when the refreshed list
        // renders.
        CloseCreateModal();
        await LoadData();
    }

    // ── Import ────────────────────────────────────────────────────────────
    private void OpenImportModal()
    {
        // Clears the source URL and credentials too, so they are not kept from one import to the
        // next in the form.
        _importName = ""; _importNodeId = ""; _importDescription = "";
        _importSourceUrl = ""; _importUsername = "";
        _importPassword = ""; _importIsPrivate = true; _importError = "";
        _showImportModal = true;
    }

    private void CloseImportModal() => _showImportModal = false;

    private async Task ImportRepo()
    {
        // Username and password are optional; only these three fields are required.
        if (string.IsNullOrWhiteSpace(_importName)
            || string.IsNullOrWhiteSpace(_importNodeId)
            || string.IsNullOrWhiteSpace(_importSourceUrl))
        {
            _importError = "Name, node, and source URL are required.";
            return;
        }

        // Same slug rule as in CreateRepo, so an imported repo and a created repo with the same
        // name get the same slug.
        var slug = Regex.Replace(_importName.ToLowerInvariant().Trim(), @"[^a-z0-9-]+", "-").Trim('-');

        // Blank credentials are sent as null. Non-blank ones are sent exactly as typed. The source
        // URL is trimmed but the description is not.
        var repo = await GitRepoService.ImportAsync(
            Guid.Parse(_importNodeId), _importName.Trim(), slug, _importDescription,
            _importIsPrivate, _importSourceUrl.Trim(),
            string.IsNullOrWhiteSpace(_importUsername) ? null : _importUsername,
            string.IsNullOrWhiteSpace(_importPassword) ? null : _importPassword,
            _currentUserId);

        // A null result keeps the modal open. The message lists the possible causes because a null
        // does not say which one applied.
        if (repo is null)
        {
            _importError = "Failed to start import - check the name/slug isn't taken, the node is online and the source URL is a valid http(s) address.";
            return;
        }

        CloseImportModal();
        await LoadData();
    }

    /// <summary>
    /// Updates the local DTO from the state the service returns instead of reloading the list. For
    /// example, StarCount 4 with a returned true becomes 5 and the star shows as set. Because the
    /// DTO is the same object held in _repos, the card reflects the change on the next render.
    /// </summary>
    private async Task ToggleStar(GitRepoDto repo)
    {
        var nowStarred = await GitRepoService.ToggleStarAsync(repo.Id, _currentUserId);
        repo.StarCount += nowStarred ? 1 : -1;
        repo.IsStarredByViewer = nowStarred;
    }

    // ── Webhook ────────────────────────────────────────────────────────────
    private void OpenWebhookModal(GitRepoDto repo)
    {
        // Keeps a reference to the DTO itself, not a copy. bool.ToString gives "True" or "False",
        // so it is lower-cased to match the option values. A null value becomes "", which selects
        // "Global Default".
        _webhookTarget = repo;
        _webhookUrl = repo.WebhookUrl ?? "";
        _notifyOnPushStr = repo.NotifyOnPush.HasValue
            ? repo.NotifyOnPush.Value.ToString().ToLowerInvariant()
            : "";
        _showWebhookModal = true;
    }

    private void CloseWebhookModal() => _showWebhookModal = false;

    private async Task SaveWebhook()
    {
        // Guards against Save being triggered when no repo was opened.
        if (_webhookTarget is null) return;

        // Reverses the mapping in OpenWebhookModal. Any value other than the exact strings "true"
        // and "false" becomes null.
        bool? notify = _notifyOnPushStr switch
        {
            "true" => true,
            "false" => false,
            _ => null
        };

        // A blank URL is sent as null. Any other URL is sent untrimmed.
        var url = string.IsNullOrWhiteSpace(_webhookUrl) ? null : _webhookUrl;
        // The returned result is not inspected. The modal closes and the list reloads either way.
        await GitRepoService.UpdateWebhookAsync(_webhookTarget.Id, url, notify);

        CloseWebhookModal();
        await LoadData();
    }

    // ── Delete ────────────────────────────────────────────────────────────
    private void OpenDeleteModal(GitRepoDto repo) { _deleteTarget = repo; _showDeleteModal = true; }
    /// <summary>
    /// Clears the target as well, so ConfirmDelete cannot act on a stale repo after the modal is
    /// closed.
    /// </summary>
    private void CloseDeleteModal() { _showDeleteModal = false; _deleteTarget = null; }

    private async Task ConfirmDelete()
    {
        if (_deleteTarget is null) return;
        // The repo id is the only argument; the user id is not passed here.
        await GitRepoService.DeleteAsync(_deleteTarget.Id);
        CloseDeleteModal();
        await LoadData();
    }

    // ── Rendering ─────────────────────────────────────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals tied to source positions, so the diff matches frames
        // between renders. Each block uses its own number range (0–5, 10–15, 20–24, 30s to 60s) so
        // the ranges never collide.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Git Hosting - GameCore")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Git Hosting");
        builder.AddComponentParameter(4, "Subtitle", "Manage repositories hosted on your nodes");
        // The header actions fragment is passed into PageHeader's Actions parameter rather than
        // rendered here.
        builder.AddAttribute(5, "Actions", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "gc-statgrid");
        // Each stat card gets its own outer sequence, and RenderStatCard wraps its content in a
        // region. The four stats always use the unfiltered _repos, so searching does not change
        // them.
        RenderStatCard(builder, 12, "Repositories", _repos.Count);
        RenderStatCard(builder, 13, "Total Size", UiHelpers.FormatBytes(_repos.Sum(r => r.SizeBytes)));
        RenderStatCard(builder, 14, "Webhooks Active", _repos.Count(r => !string.IsNullOrEmpty(r.WebhookUrl)));
        RenderStatCard(builder, 15, "Private Repos", _repos.Count(r => r.IsPrivate));
        builder.CloseElement();

        if (_loading)
        {
            builder.AddMarkupContent(20, "<div class=\"empty-state\">Loading repositories...</div>");
        }
        else if (!FilteredRepos.Any())
        {
            builder.AddMarkupContent(21,
                "<div class=\"empty-state\"><div class=\"empty-icon\">🌿</div>" +
                "<div>No repositories yet</div>" +
                "<div class=\"text-muted\">Create a new repository to start hosting Git on your nodes.</div></div>");
        }
        else
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "style", "display:flex;flex-direction:column;gap:var(--space-3)");
            // Every card uses sequence 24. Each RenderRepoCard opens its own region, so the
            // numbers inside a card restart per card. No key is set, so cards are matched by their
            // position in the list.
            foreach (var repo in FilteredRepos)
                RenderRepoCard(builder, 24, repo);
            builder.CloseElement();
        }

        // All four modals are always in the tree; IsOpen decides whether each one shows. Each
        // footer's confirm button calls the matching action method. The create footer's button
        // label is "Connect".
        builder.OpenComponent<Modal>(30);
        builder.AddComponentParameter(31, "IsOpen", _showCreateModal);
        builder.AddComponentParameter(32, "Title", "New Repository");
        builder.AddComponentParameter(33, "OnClose", EventCallback.Factory.Create(this, CloseCreateModal));
        builder.AddAttribute(34, "ChildContent", (RenderFragment)RenderCreateForm);
        builder.AddAttribute(35, "FooterContent", (RenderFragment)(footer =>
            RenderModalFooter(footer, "Connect", "btn btn-primary", CloseCreateModal, CreateRepo)));
        builder.CloseComponent();

        builder.OpenComponent<Modal>(40);
        builder.AddComponentParameter(41, "IsOpen", _showImportModal);
        builder.AddComponentParameter(42, "Title", "Import Repository");
        builder.AddComponentParameter(43, "OnClose", EventCallback.Factory.Create(this, CloseImportModal));
        builder.AddAttribute(44, "ChildContent", (RenderFragment)RenderImportForm);
        builder.AddAttribute(45, "FooterContent", (RenderFragment)(footer =>
            RenderModalFooter(footer, "Import", "btn btn-primary", CloseImportModal, ImportRepo)));
        builder.CloseComponent();

        builder.OpenComponent<Modal>(50);
        builder.AddComponentParameter(51, "IsOpen", _showWebhookModal);
        // When _webhookTarget is null, the name part of the title is simply empty.
        builder.AddComponentParameter(52, "Title", "Webhook - " + _webhookTarget?.Name);
        builder.AddComponentParameter(53, "OnClose", EventCallback.Factory.Create(this, CloseWebhookModal));
        builder.AddAttribute(54, "ChildContent", (RenderFragment)RenderWebhookForm);
        builder.AddAttribute(55, "FooterContent", (RenderFragment)(footer =>
            RenderModalFooter(footer, "Save", "btn btn-primary", CloseWebhookModal, SaveWebhook)));
        builder.CloseComponent();

        builder.OpenComponent<Modal>(60);
        builder.AddComponentParameter(61, "IsOpen", _showDeleteModal);
        builder.AddComponentParameter(62, "Title", "Delete Repository");
        builder.AddComponentParameter(63, "OnClose", EventCallback.Factory.Create(this, CloseDeleteModal));
        builder.AddAttribute(64, "ChildContent", (RenderFragment)RenderDeleteConfirmation);
        builder.AddAttribute(65, "FooterContent", (RenderFragment)(footer =>
            RenderModalFooter(footer, "Delete Repository", "btn btn-danger", CloseDeleteModal, ConfirmDelete)));
        builder.CloseComponent();
    }

    private void RenderHeaderActions(RenderTreeBuilder builder)
    {
        // The search box binds on oninput, so FilteredRepos updates with each keystroke.
        // SetUpdatesAttributeName tells the renderer that the binder keeps the value attribute in
        // sync.
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "class", "input");
        builder.AddAttribute(2, "style", "width:220px");
        builder.AddAttribute(3, "placeholder", "Search repositories...");
        builder.AddAttribute(4, "value", BindConverter.FormatValue(_search));
        builder.AddAttribute(5, "oninput", EventCallback.Factory.CreateBinder(this, v => _search = v, _search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(6, "<a href=\"/git/tokens\" class=\"btn btn-secondary\">🔑 Access Tokens</a>");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn-secondary");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenImportModal));
        builder.AddContent(10, "Import Repository");
        builder.CloseElement();

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "btn btn-primary");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateModal));
        builder.AddContent(14, "+ New Repository");
        builder.CloseElement();
    }

    /// <summary>
    /// The region makes sequences 0–6 local to each card. The value is typed as object so it can
    /// take both counts and the formatted size string. The kicker is inserted as raw markup without
    /// HTML encoding, and every caller here passes a fixed label.
    /// </summary>
    private static void RenderStatCard(RenderTreeBuilder builder, int sequence, string kicker, object value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddMarkupContent(2, $"<div class=\"card-kicker\">{kicker}</div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-title");
        builder.AddAttribute(5, "style", "font-size:26px");
        builder.AddContent(6, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The whole card navigates to the repo page on click. The action buttons and the star counter
    /// stop the click from propagating, so using them does not also navigate away.
    /// </summary>
    private void RenderRepoCard(RenderTreeBuilder builder, int sequence, GitRepoDto repo)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "cursor:pointer");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToRepo(repo.Slug)));

        // Title row with actions
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "display:flex;align-items:flex-start;justify-content:space-between;gap:var(--space-3)");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "min-width:0");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "style", "display:flex;align-items:center;gap:var(--space-2);flex-wrap:wrap");
        // A static inline SVG icon shown before the repo name.
        builder.AddMarkupContent(10,
            "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\">" +
            "<circle cx=\"6\" cy=\"6\" r=\"2.2\"></circle><circle cx=\"6\" cy=\"18\" r=\"2.2\"></circle>" +
            "<circle cx=\"18\" cy=\"12\" r=\"2.2\"></circle><path d=\"M6 8.2V15.8M6 8.2c0 4 3 5.6 6 5.8h4\"></path></svg>");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "card-title");
        builder.AddAttribute(13, "style", "font-size:15px;color:var(--color-accent-300)");
        builder.AddContent(14, repo.Name);
        builder.CloseElement();
        builder.OpenElement(15, "span");
        // Private repos get the neutral tag and public ones the accent tag.
        builder.AddAttribute(16, "class", repo.IsPrivate ? "tag tag-neutral" : "tag tag-accent");
        builder.AddContent(17, repo.IsPrivate ? "Private" : "Public");
        builder.CloseElement();
        builder.CloseElement();

        // The description line is rendered only when the description is non-empty.
        if (!string.IsNullOrEmpty(repo.Description))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "text-muted");
            builder.AddAttribute(20, "style", "font-size:13px;margin-top:var(--space-2)");
            builder.AddContent(21, repo.Description);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "style", "display:flex;gap:var(--space-2);flex:none");
        // Stops clicks inside the button group from reaching the card's onclick, so opening a
        // modal does not also trigger GoToRepo.
        builder.AddEventStopPropagationAttribute(24, "onclick", true);
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "btn btn-secondary");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenWebhookModal(repo)));
        builder.AddContent(28, "Webhook");
        builder.CloseElement();
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "btn btn-danger");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDeleteModal(repo)));
        builder.AddContent(32, "Delete");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Metadata row
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "style", "display:flex;align-items:center;gap:var(--space-4);margin-top:var(--space-3);font-size:12px;color:var(--color-neutral-400);flex-wrap:wrap");

        // Without a primary language the whole badge is omitted. With one, the dot uses
        // PrimaryLanguageColor, or the accent variable when that color is null, placed directly
        // into the style string.
        if (!string.IsNullOrEmpty(repo.PrimaryLanguage))
        {
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "style", "display:flex;align-items:center;gap:6px");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "style", "width:9px;height:9px;border-radius:50%;background:"
                + (repo.PrimaryLanguageColor ?? "var(--color-accent)") + ";display:inline-block");
            builder.CloseElement();
            builder.AddContent(39, repo.PrimaryLanguage);
            builder.CloseElement();
        }

        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "style", "cursor:pointer");
        // Stops the click so toggling a star does not also open the repo page.
        builder.AddEventStopPropagationAttribute(42, "onclick", true);
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleStar(repo)));
        builder.AddMarkupContent(44, "⭐ ");
        builder.AddContent(45, repo.StarCount);
        builder.CloseElement();

        builder.OpenElement(46, "span");
        builder.AddMarkupContent(47, "⑂ ");
        builder.AddContent(48, repo.ForkCount);
        builder.CloseElement();

        builder.OpenElement(49, "span");
        builder.AddContent(50, UiHelpers.FormatBytes(repo.SizeBytes));
        builder.CloseElement();

        builder.OpenElement(51, "span");
        builder.AddContent(52, "Created ");
        builder.AddContent(53, UiHelpers.RelativeTime(repo.CreatedAt));
        builder.CloseElement();

        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "class", "tag tag-neutral");
        builder.AddContent(56, repo.DefaultBranch);
        builder.CloseElement();

        // The "Forked from" line appears only for forks, meaning when ForkedFromSlug is set.
        if (repo.ForkedFromSlug != null)
        {
            builder.OpenElement(57, "span");
            builder.AddContent(58, "Forked from ");
            builder.AddContent(59, repo.ForkedFromSlug);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Only the name field binds on oninput. The other text fields use RenderInputField's default
    /// of onchange.
    /// </summary>
    private void RenderCreateForm(RenderTreeBuilder builder)
    {
        RenderInputField(builder, 0, "Repository Name", _newName, v => _newName = v, "e.g., minecraft-plugins", "oninput");
        RenderNodeSelect(builder, 1, _newNodeId, v => _newNodeId = v);
        RenderInputField(builder, 2, "Description", _newDescription, v => _newDescription = v, "Optional description");
        RenderInputField(builder, 3, "Default Branch", _newDefaultBranch, v => _newDefaultBranch = v, "main");
        RenderCheckboxField(builder, 4, "newRepoPrivate", _newIsPrivate, v => _newIsPrivate = v);
        RenderError(builder, 5, _createError);
    }

    /// <summary>
    /// Uses the same field helpers as the create form, with the source URL in monospace and the two
    /// optional credential fields side by side in a two-column grid.
    /// </summary>
    private void RenderImportForm(RenderTreeBuilder builder)
    {
        RenderInputField(builder, 0, "Repository Name", _importName, v => _importName = v, "e.g., minecraft-plugins", "oninput");
        RenderNodeSelect(builder, 1, _importNodeId, v => _importNodeId = v);
        RenderInputField(builder, 2, "Description", _importDescription, v => _importDescription = v, "Optional description");
        RenderInputField(builder, 3, "Source Repository URL", _importSourceUrl, v => _importSourceUrl = v,
            "https://github.com/org/repo.git", inputClass: "input text-mono");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "grid-2");
        RenderInputField(builder, 6, "Username (optional)", _importUsername, v => _importUsername = v,
            "e.g., your GitHub username");
        // The type "password" masks the input. The value still lives in _importPassword like any
        // other field.
        RenderInputField(builder, 7, "Password / Token (optional)", _importPassword, v => _importPassword = v,
            "Leave empty for public repos", type: "password");
        builder.CloseElement();

        builder.AddMarkupContent(8,
            "<p class=\"text-muted\" style=\"font-size:12px\">Credentials are used only for this one-time clone - they are never stored. " +
            "The repo is then hosted independently on GameCore (no ongoing sync with the source).</p>");

        RenderCheckboxField(builder, 9, "importRepoPrivate", _importIsPrivate, v => _importIsPrivate = v);
        RenderError(builder, 10, _importError);
    }

    /// <summary>
    /// The URL binds on onchange, so _webhookUrl updates when the input loses focus rather than on
    /// each keystroke.
    /// </summary>
    private void RenderWebhookForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field");
        builder.AddMarkupContent(2, "<label>Webhook URL</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "input");
        builder.AddAttribute(5, "placeholder", "https://discord.com/api/webhooks/...");
        builder.AddAttribute(6, "value", BindConverter.FormatValue(_webhookUrl));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, v => _webhookUrl = v, _webhookUrl));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(8, "<p class=\"text-muted\" style=\"font-size:12px;margin-top:4px\">Fires a Discord notification on every push.</p>");
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "field");
        builder.AddMarkupContent(11, "<label>Notify on Push</label>");
        builder.OpenElement(12, "select");
        builder.AddAttribute(13, "class", "input");
        builder.AddAttribute(14, "value", BindConverter.FormatValue(_notifyOnPushStr));
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, v => _notifyOnPushStr = v, _notifyOnPushStr));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(16, "option");
        // Adding "value" with no value renders it with an empty value, which matches the "" state
        // that SaveWebhook maps to null.
        builder.AddAttribute(17, "value");
        builder.AddContent(18, "Global Default");
        builder.CloseElement();
        builder.OpenElement(19, "option");
        builder.AddAttribute(20, "value", "true");
        builder.AddContent(21, "Enabled");
        builder.CloseElement();
        builder.OpenElement(22, "option");
        builder.AddAttribute(23, "value", "false");
        builder.AddContent(24, "Disabled");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Reads the name through _deleteTarget?, so nothing breaks if the modal renders while no
    /// target is set.
    /// </summary>
    private void RenderDeleteConfirmation(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddContent(1, "Are you sure you want to delete ");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, _deleteTarget?.Name);
        builder.CloseElement();
        builder.AddContent(4, "?");
        builder.CloseElement();

        builder.AddMarkupContent(5,
            "<div class=\"tag tag-danger\" style=\"display:block;margin-top:var(--space-3)\"><strong>Warning:</strong> " +
            "This permanently deletes the repository and all its history on the node. This cannot be undone.</div>");
    }

    /// <summary>
    /// Builds the two footer buttons. Cancel runs the given Action. Confirm wraps the
    /// Func&lt;Task&gt; in an EventCallback, so the component re-renders once the awaited action
    /// finishes.
    /// </summary>
    private void RenderModalFooter(RenderTreeBuilder builder, string confirmText, string confirmClass,
        Action cancel, Func<Task> confirm)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn btn-secondary");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, cancel));
        builder.AddContent(3, "Cancel");
        builder.CloseElement();

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", confirmClass);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, confirm));
        builder.AddContent(7, confirmText);
        builder.CloseElement();
    }

    /// <summary>
    /// The region keeps sequences 0–8 local for each call. The type attribute is added only when
    /// type is given, so the browser's default text input applies otherwise. bindEvent picks
    /// oninput or onchange for the binder.
    /// </summary>
    private void RenderInputField(RenderTreeBuilder builder, int sequence, string label, string value,
        Action<string> setter, string placeholder, string bindEvent = "onchange",
        string inputClass = "input", string? type = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field");
        builder.AddMarkupContent(2, $"<label>{label}</label>");
        builder.OpenElement(3, "input");
        if (type is not null)
            builder.AddAttribute(4, "type", type);
        builder.AddAttribute(5, "class", inputClass);
        builder.AddAttribute(6, "placeholder", placeholder);
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(8, bindEvent, EventCallback.Factory.CreateBinder(this, setter!, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Only nodes with IsOnline set at the last LoadData are listed. The placeholder option has an
    /// empty value, which is what the required-field checks in CreateRepo and ImportRepo reject.
    /// </summary>
    private void RenderNodeSelect(RenderTreeBuilder builder, int sequence, string value, Action<string> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field");
        builder.AddMarkupContent(2, "<label>Node</label>");
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "class", "input");
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter!, value));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(7, "option");
        builder.AddAttribute(8, "value");
        builder.AddContent(9, "Choose target node...");
        builder.CloseElement();
        // Every option in the loop reuses sequences 10–12, which the renderer allows for repeated
        // content.
        foreach (var node in _nodes.Where(n => n.IsOnline))
        {
            builder.OpenElement(10, "option");
            builder.AddAttribute(11, "value", node.Id);
            builder.AddContent(12, node.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The id ties the label's "for" attribute to the checkbox, so clicking the label text toggles
    /// the box. The label text is always "Private repository", and binding goes through the checked
    /// attribute instead of value.
    /// </summary>
    private void RenderCheckboxField(RenderTreeBuilder builder, int sequence, string id, bool value, Action<bool> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field");
        builder.AddAttribute(2, "style", "display:flex;align-items:center;gap:var(--space-2)");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "id", id);
        builder.AddAttribute(6, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(8, $"<label for=\"{id}\" style=\"margin:0\">Private repository</label>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns before opening a region, so an empty message adds nothing to the tree.
    /// </summary>
    private static void RenderError(RenderTreeBuilder builder, int sequence, string message)
    {
        if (string.IsNullOrEmpty(message)) return;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tag tag-danger");
        builder.AddAttribute(2, "style", "display:block");
        builder.AddContent(3, message);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Local attribute type that lets this component declare its render mode with an attribute. It
    /// always returns RenderMode.InteractiveServer.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
