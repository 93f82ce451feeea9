/*
 * Renders a server-side Blazor page for one storage bucket: its quota usage, a prefix-filtered and
 * paged object listing with download links, and a file upload control. On initialization the page
 * reads the user id from claims, finds the bucket among the node's buckets by slug, then loads the
 * first page of objects. LoadObjects replaces the listing state (_objects, _isTruncated,
 * _nextToken) and LoadMore appends to it; both drop a result if the prefix changed during the
 * await. A null listing result switches the page into an access-denied state that hides the upload
 * control and the table. A successful upload reloads the bucket record and the listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GameCore.Master.Components.Shared;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;

namespace GameCore.Master.Components.Pages.Storage;

/// <summary>
/// The guid route constraint means a URL whose first segment is not a GUID never reaches this page.
/// </summary>
[Route("/storage/{NodeId:guid}/{Slug}")]
[InteractiveServerRenderMode]
public class BucketDetail : ComponentBase
{
    [Inject] private BucketService BucketService { get; set; } = default!;
    [Inject] private BucketBrowseService BucketBrowseService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public Guid NodeId { get; set; }
    [Parameter] public string Slug { get; set; } = "";

    /// <summary>
    /// Null until OnInitializedAsync resolves it; rendering stops after the header and every
    /// handler returns early while it is null.
    /// </summary>
    private BucketDto? _bucket;
    /// <summary>
    /// Passed to every listing and upload call, so the browse service can decide access for this
    /// user.
    /// </summary>
    private Guid _currentUserId;
    /// <summary>
    /// Null means the first listing has not arrived; an empty list means either an empty bucket or
    /// a denied listing.
    /// </summary>
    private List<BucketObjectEntry>? _objects;
    private string _prefix = "";
    private bool _isTruncated;
    /// <summary>
    /// Continuation token from the most recent page; LoadMore does nothing while it is null.
    /// </summary>
    private string? _nextToken;
    /// <summary>
    /// Set when ListObjectsAsync returns null and cleared by the next successful listing.
    /// </summary>
    private bool _accessDenied;
    private bool _uploading;
    private string? _uploadMessage;
    private bool _uploadSuccess;
    /// <summary>
    /// 2 * 1024L * 1024 * 1024 = 2,147,483,648 bytes; the L makes the multiplication long, so it
    /// does not overflow int. The same limit serves the size precheck and the OpenReadStream cap.
    /// </summary>
    private const long MaxUploadBytes = 2 * 1024L * 1024 * 1024;

    /// <summary>
    /// Sequence numbers are fixed literals tied to source position, which Blazor's diff relies on;
    /// rows in the foreach reuse 61–80 on every iteration, and new elements need fresh numbers
    /// rather than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title =>
        {
            title.AddContent(2, _bucket?.Name ?? "Bucket");
            title.AddContent(3, " - GameCore");
        }));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", _bucket?.Name ?? "Loading...");
        builder.AddComponentParameter(6, "Subtitle", _bucket?.NodeName ?? "");
        builder.AddComponentParameter(7, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenElement(8, "button");
            actions.AddAttribute(9, "class", "btn btn-secondary");
            actions.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToList));
            actions.AddContent(11, "← Back to Buckets");
            actions.CloseElement();
        }));
        builder.CloseComponent();

        // While the bucket is unresolved, only the title and header are emitted; the quota card,
        // filter and table are skipped.
        if (_bucket == null)
        {
            builder.AddMarkupContent(12, "<div class=\"empty-state\">Loading bucket...</div>");
            return;
        }

        // The usage card appears only when a quota is set and positive; a null or zero quota shows
        // no bar.
        if (_bucket.QuotaBytes is long quota && quota > 0)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "card");
            builder.AddAttribute(15, "style", "margin-bottom:var(--space-4)");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "style", "display:flex;justify-content:space-between;font-size:12.5px;margin-bottom:var(--space-2)");
            builder.AddMarkupContent(18, "<span class=\"text-muted\">Storage used</span>");
            builder.OpenElement(19, "span");
            builder.AddContent(20, UiHelpers.FormatBytes(_bucket.UsedBytes));
            builder.AddContent(21, " / ");
            builder.AddContent(22, UiHelpers.FormatBytes(quota));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "style", "height:6px;background:var(--color-neutral-800);border-radius:3px;overflow:hidden");
            builder.OpenElement(25, "div");
            // Example: 850 of 1,000 units gives 85, so the bar is 85% wide and uses the warning
            // color.
            builder.AddAttribute(26, "style", $"height:100%;background:{UsageBarColor(_bucket.UsedBytes, quota)};width:{UsagePercent(_bucket.UsedBytes, quota)}%");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "card");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "style", "display:flex;align-items:center;justify-content:space-between;margin-bottom:var(--space-3);flex-wrap:wrap;gap:var(--space-3)");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "text-muted");
        builder.AddAttribute(33, "style", "font-size:12px");
        builder.AddContent(34, _bucket.Name);
        builder.CloseElement();

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "style", "display:flex;gap:var(--space-2);align-items:center;flex-wrap:wrap");

        builder.OpenElement(37, "input");
        builder.AddAttribute(38, "class", "input");
        builder.AddAttribute(39, "style", "width:240px");
        builder.AddAttribute(40, "placeholder", "Filter by prefix...");
        // Together with the binder and SetUpdatesAttributeName below, this forms a two-way bind:
        // each input event calls OnPrefixChanged, and the renderer knows the event already updated
        // "value" in the browser.
        builder.AddAttribute(41, "value", BindConverter.FormatValue(_prefix));
        builder.AddAttribute(42, "oninput", EventCallback.Factory.CreateBinder(this, new Func<string?, Task>(OnPrefixChanged), _prefix));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // A denied listing also hides uploading, because the upload uses the same user id.
        if (!_accessDenied)
        {
            builder.OpenElement(43, "label");
            builder.AddAttribute(44, "class", "btn btn-primary");
            builder.AddAttribute(45, "style", "cursor:pointer;margin:0");
            builder.AddContent(46, _uploading ? "Uploading..." : "Upload");
            // The InputFile is hidden inside the label, so clicking the styled label opens the
            // file picker.
            builder.OpenComponent<InputFile>(47);
            builder.AddComponentParameter(48, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadFile));
            builder.AddComponentParameter(49, "style", "display:none");
            // Disabled during an upload so a second file cannot start while the first is in
            // flight.
            builder.AddComponentParameter(50, "disabled", _uploading);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Holds the result of the last upload attempt; UploadFile clears it when a new upload
        // starts.
        if (!string.IsNullOrEmpty(_uploadMessage))
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", UploadMessageClass);
            builder.AddAttribute(53, "style", "display:block;margin-bottom:var(--space-3)");
            builder.AddContent(54, _uploadMessage);
            builder.CloseElement();
        }

        if (!_accessDenied)
        {
            // A null list shows loading and an empty list shows the empty message, so the table
            // renders only with at least one object.
            if (_objects == null)
            {
                builder.AddMarkupContent(55, "<div class=\"empty-state\">Loading objects...</div>");
            }
            else if (!_objects.Any())
            {
                builder.AddMarkupContent(56, "<div class=\"empty-state\">This bucket is empty</div>");
            }
            else
            {
                builder.OpenElement(57, "table");
                builder.AddAttribute(58, "class", "gc-table table");
                builder.AddMarkupContent(59, "<thead><tr><th>Key</th><th>Size</th><th>Modified</th><th>Actions</th></tr></thead>");
                builder.OpenElement(60, "tbody");
                foreach (var obj in _objects)
                {
                    builder.OpenElement(61, "tr");

                    builder.OpenElement(62, "td");
                    builder.AddAttribute(63, "data-label", "KEY");
                    builder.AddAttribute(64, "class", "text-mono");
                    builder.AddContent(65, obj.Key);
                    builder.CloseElement();

                    builder.OpenElement(66, "td");
                    builder.AddAttribute(67, "data-label", "SIZE");
                    builder.AddAttribute(68, "class", "text-muted");
                    builder.AddContent(69, UiHelpers.FormatBytes(obj.Size));
                    builder.CloseElement();

                    builder.OpenElement(70, "td");
                    builder.AddAttribute(71, "data-label", "MODIFIED");
                    builder.AddAttribute(72, "class", "text-muted");
                    builder.AddContent(73, obj.LastModified.ToString("yyyy-MM-dd HH:mm"));
                    builder.CloseElement();

                    builder.OpenElement(74, "td");
                    builder.AddAttribute(75, "data-label", "ACTIONS");
                    builder.OpenElement(76, "a");
                    builder.AddAttribute(77, "class", "btn btn-ghost");
                    builder.AddAttribute(78, "href", DownloadUrl(obj.Key));
                    builder.AddAttribute(79, "target", "_blank");
                    builder.AddContent(80, "Download");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // Shown only when the last page reported more results; each click fetches one more
                // page.
                if (_isTruncated)
                {
                    builder.OpenElement(81, "div");
                    builder.AddAttribute(82, "style", "text-align:center;margin-top:var(--space-3)");
                    builder.OpenElement(83, "button");
                    builder.AddAttribute(84, "class", "btn btn-secondary");
                    builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMore));
                    builder.AddContent(86, "Load more");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }
        else
        {
            // Shown instead of the listing when the browse service returned null, with a link to
            // the access key page.
            builder.AddMarkupContent(87,
                "<div class=\"empty-state\"><div>You don't have a bucket access key yet</div>" +
                "<div class=\"text-muted\">Generate one to browse this bucket's contents.</div>" +
                "<a href=\"/storage/keys\" class=\"btn btn-primary\">Generate Access Key</a></div>");
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The user id comes from the standard name-identifier claim of the authentication state,
        // which the interactive circuit carries too. If the claim is missing or not a GUID, the
        // page is denied.
        var idClaim = (await AuthStateProvider.GetAuthenticationStateAsync()).User.FindFirst(
            System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        if (!Guid.TryParse(idClaim, out _currentUserId)) { Navigation.NavigateTo("/403"); return; }

        // Resolve by node+slug from the node's buckets, returning to the list
        // if this bucket doesn't belong to the given node.
        var nodeBuckets = await BucketService.GetForNodeAsync(NodeId);
        // Slug comparison is exact and case-sensitive, and the first match wins.
        _bucket = nodeBuckets.FirstOrDefault(b => b.Slug == Slug);
        if (_bucket is null) { Navigation.NavigateTo("/storage"); return; }

        // The first listing starts only once the bucket is known, because listing needs its id.
        await LoadObjects();
    }

    private async Task OnPrefixChanged(string? value)
    {
        // A null input value is stored as an empty string, which LoadObjects turns into no filter.
        _prefix = value ?? "";
        // Each keystroke starts a fresh listing from the first page, and paging state is replaced.
        // A slower earlier response that finishes after a later one is dropped by LoadObjects.
        await LoadObjects();
    }

    private async Task LoadObjects()
    {
        if (_bucket is null) return;
        // The prefix is captured before the await so the comparison afterwards can tell whether
        // the filter moved on.
        var prefix = _prefix;
        // An empty or whitespace-only prefix is sent as null, meaning the whole bucket is listed.
        var result = await BucketBrowseService.ListObjectsAsync(_bucket.Id, _currentUserId,
            string.IsNullOrWhiteSpace(prefix) ? null : prefix);
        // The filter changed while this listing ran; the listing for the new filter wins.
        if (prefix != _prefix) return;
        // A null result is the access-denied signal; an empty list is stored so the loading
        // message stops showing.
        if (result is null)
        {
            _accessDenied = true;
            _objects = new();
            return;
        }
        // Cleared on success, so a later allowed listing brings back the upload control and the
        // table.
        _accessDenied = false;
        _objects = result.Value.Objects;
        _isTruncated = result.Value.IsTruncated;
        _nextToken = result.Value.NextToken;
    }

    private async Task LoadMore()
    {
        // Paging needs a token from an earlier LoadObjects call on the same filter.
        if (_bucket is null || _nextToken is null) return;
        var prefix = _prefix;
        var result = await BucketBrowseService.ListObjectsAsync(_bucket.Id, _currentUserId,
            string.IsNullOrWhiteSpace(prefix) ? null : prefix, _nextToken);
        // A page for a filter that has since changed is not appended to the new listing.
        if (result is null || prefix != _prefix) return;
        // _objects is non-null here, because _nextToken is only ever set after LoadObjects has
        // assigned _objects. A null result leaves the token unchanged, so the button stays and can
        // be clicked again.
        _objects!.AddRange(result.Value.Objects);
        _isTruncated = result.Value.IsTruncated;
        _nextToken = result.Value.NextToken;
    }

    /// <summary>
    /// The key is escaped as a single query value, so "saves/a b.dat" becomes "saves%2Fa%20b.dat".
    /// The null-forgiving operator holds because only the table calls this, and the table renders
    /// only once _bucket is set.
    /// </summary>
    private string DownloadUrl(string key) =>
        $"/api/buckets/{_bucket!.Id}/objects/download?key={Uri.EscapeDataString(key)}";

    private string UploadMessageClass => _uploadSuccess ? "tag tag-accent" : "tag tag-danger";

    private async Task UploadFile(InputFileChangeEventArgs e)
    {
        if (_bucket is null) return;
        var file = e.File;
        // Oversized files are rejected before any stream is opened, and the message renders with
        // the danger style.
        if (file.Size > MaxUploadBytes)
        {
            _uploadSuccess = false;
            _uploadMessage = $"File too large (max {UiHelpers.FormatBytes(MaxUploadBytes)})";
            return;
        }
        _uploading = true;
        _uploadMessage = null;
        // Forces a render before the long await, so "Uploading..." and the disabled input show
        // during the transfer.
        StateHasChanged();
        try
        {
            // OpenReadStream takes the same cap as a read limit; await using disposes the stream
            // once the upload call returns or throws.
            await using var stream = file.OpenReadStream(MaxUploadBytes);
            var (success, error) = await BucketBrowseService.UploadObjectAsync(
                _bucket.Id, file.Name, stream, file.ContentType, file.Size, _currentUserId);
            _uploadSuccess = success;
            _uploadMessage = success ? $"Uploaded {file.Name} ({UiHelpers.FormatBytes(file.Size)})" : $"Upload failed: {error}";
            if (success)
            {
                // Refresh usage numbers and the object list.
                var refreshed = await BucketService.GetForNodeAsync(NodeId);
                // If the refreshed list no longer holds this slug, the old record is kept, so
                // rendering never falls back to the loading state.
                _bucket = refreshed.FirstOrDefault(b => b.Slug == Slug) ?? _bucket;
                await LoadObjects();
            }
        }
        catch (Exception ex)
        {
            _uploadSuccess = false;
            _uploadMessage = $"Upload failed: {ex.Message}";
        }
        finally { _uploading = false; }
    }

    /// <summary>
    /// Integer math truncates and caps the value at 100: 1,500 used of 1,000 gives 150, shown as
    /// 100; 999 of 1,000 gives 99.
    /// </summary>
    private static int UsagePercent(long used, long quota) =>
        quota > 0 ? (int)Math.Min(100, used * 100 / quota) : 0;

    private static string UsageBarColor(long used, long quota)
    {
        var pct = UsagePercent(used, quota);
        // Below 70 uses the accent color, 70 to 89 uses warning, and 90 or more uses danger.
        return pct < 70 ? "var(--color-accent)" : pct < 90 ? "var(--status-warning)" : "var(--status-danger)";
    }

    private void GoToList() => Navigation.NavigateTo("/storage");

    /// <summary>
    /// Declared locally so the page carries its render mode on the class itself; Mode returns the
    /// interactive server mode.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
