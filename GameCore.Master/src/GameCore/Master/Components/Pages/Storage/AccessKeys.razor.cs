/*
 * Renders a page that lists the signed-in user's S3-compatible access keys, lets the user generate
 * a new key with an optional label, and lets them revoke active keys. On initialization the user
 * id comes from the authentication claims, and the key list is fetched through the injected
 * service. Generating or revoking calls that service and then reloads the whole list. A newly
 * generated secret is held only in component state and shown in a banner until acknowledged, while
 * the create form sits in a modal that a flag opens and closes. The markup is built by hand with a
 * RenderTreeBuilder, with header actions, form and footer split into separate fragment methods.
 */
using GameCore.Master.Components.Shared;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace GameCore.Master.Components.Pages.Storage;

[Route("/storage/keys")]
[InteractiveServerRenderMode]
public class AccessKeys : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;

    [Inject]
    private BucketAccessKeyService BucketAccessKeyService { get; set; } = null!;

    /// <summary>
    /// LoadData replaces the whole list rather than editing it, so after a create or revoke the
    /// table shows exactly what the service returns.
    /// </summary>
    private List<BucketAccessKeyDto> _keys = [];
    /// <summary>
    /// Starts true because the first render can happen while OnInitializedAsync is still awaiting,
    /// and it should show the loading placeholder rather than the empty-state message.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Stays Guid.Empty until the claim parses; LoadData and GenerateKey pass this value to the
    /// service.
    /// </summary>
    private Guid _currentUserId = Guid.Empty;

    // Create
    private bool _showCreateModal;
    private string _newLabel = "";
    /// <summary>
    /// A non-null value is the only thing that makes BuildRenderTree draw the banner, and only the
    /// Acknowledge button clears it.
    /// </summary>
    private string? _newSecret;     // shown once after generation
    /// <summary>
    /// Kept apart from the list so the banner names the key that was just generated, even though
    /// the reloaded table also contains it.
    /// </summary>
    private string _newAccessKeyId = "";

    /// <summary>
    /// Shared inline styles for the banner's two labelled code blocks; CodeBaseStyle ends with a
    /// semicolon so that a border rule can be appended directly after it.
    /// </summary>
    private const string KeyLabelStyle = "font-size:11px;text-transform:uppercase;letter-spacing:.06em";
    private const string CodeBaseStyle = "display:block;background:var(--color-bg);padding:var(--space-3);border-radius:var(--radius-md);";

    /// <summary>
    /// Sequence numbers are fixed literals per call site so Blazor's diffing can match positions
    /// between renders. Numbers 8-16 and 90-109 are used inside the fragment methods, so new
    /// elements need their own literal numbers, never computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Access Keys - GameCore")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Access Keys");
        builder.AddComponentParameter(6, "Subtitle", "Manage your S3-compatible access keys");
        builder.AddAttribute(7, "Actions", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();

        // The banner appears only right after a successful GenerateKey and survives list reloads,
        // because those never touch _newSecret.
        if (_newSecret != null)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "card");
            builder.AddAttribute(19, "style", "margin-bottom:var(--space-4);border:1px solid var(--color-accent)");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "style", "display:flex;align-items:center;justify-content:space-between");
            builder.AddMarkupContent(22, "<span class=\"card-title\" style=\"font-size:14px;color:var(--color-accent-300)\">Access Key Generated</span>\r\n            ");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "btn btn-secondary");
            // Setting the secret to null removes the banner on the next render, and the secret is
            // then gone from the component.
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _newSecret = null; }));
            builder.AddContent(26, "Acknowledge");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(27, "\r\n        ");
            builder.AddMarkupContent(28, "<p class=\"text-muted\" style=\"font-size:13px\">Save this secret key now. It will not be shown again.</p>\r\n        ");

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "style", "display:flex;flex-direction:column;gap:var(--space-2)");

            builder.OpenElement(31, "div");
            builder.AddMarkupContent(32, $"<div class=\"text-muted\" style=\"{KeyLabelStyle}\">Access Key ID</div>\r\n                ");
            builder.OpenElement(33, "code");
            builder.AddAttribute(34, "class", "text-mono");
            builder.AddAttribute(35, "style", CodeBaseStyle + "border:1px solid var(--color-neutral-800)");
            builder.AddContent(36, _newAccessKeyId);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(37, "\r\n            ");

            builder.OpenElement(38, "div");
            builder.AddMarkupContent(39, $"<div class=\"text-muted\" style=\"{KeyLabelStyle}\">Secret Access Key</div>\r\n                ");
            builder.OpenElement(40, "code");
            builder.AddAttribute(41, "class", "text-mono");
            builder.AddAttribute(42, "style", CodeBaseStyle + "border:1px solid var(--color-accent);color:var(--color-accent-300);word-break:break-all");
            builder.AddContent(43, _newSecret);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "card");
        // Three states: loading placeholder, empty-state message when the service returned no
        // keys, otherwise the table. Revoked keys still count as keys here, so a user whose keys
        // are all revoked sees the table.
        if (_loading)
        {
            builder.AddMarkupContent(46, "<div class=\"empty-state\">Loading keys...</div>");
        }
        else if (!_keys.Any())
        {
            builder.AddMarkupContent(47, "<div class=\"empty-state\"><div class=\"empty-icon\">🔑</div>\r\n            <div>No access keys yet</div>\r\n            <div class=\"text-muted\">Generate a key to authenticate S3-compatible requests (aws-cli, boto3, etc).</div></div>");
        }
        else
        {
            builder.OpenElement(48, "table");
            builder.AddAttribute(49, "class", "gc-table table");
            builder.AddMarkupContent(50, "<thead><tr><th>Access Key ID</th><th>Label</th><th>Created</th><th>Last Used</th><th>Status</th><th>Actions</th></tr></thead>\r\n            ");
            builder.OpenElement(51, "tbody");
            foreach (var key in _keys)
            {
                builder.OpenElement(52, "tr");

                builder.OpenElement(53, "td");
                builder.AddAttribute(54, "data-label", "ACCESS_KEY_ID");
                builder.AddAttribute(55, "class", "text-mono");
                builder.AddContent(56, key.AccessKeyId);
                builder.CloseElement();
                builder.AddMarkupContent(57, "\r\n                        ");

                builder.OpenElement(58, "td");
                builder.AddAttribute(59, "data-label", "LABEL");
                // A key with no label shows an em dash, matching GenerateKey, which sends null for
                // a blank or whitespace-only label.
                builder.AddContent(60, key.Label ?? "—");
                builder.CloseElement();
                builder.AddMarkupContent(61, "\r\n                        ");

                builder.OpenElement(62, "td");
                builder.AddAttribute(63, "data-label", "CREATED");
                builder.AddAttribute(64, "class", "text-muted");
                builder.AddContent(65, key.CreatedAt.ToString("yyyy-MM-dd"));
                builder.CloseElement();
                builder.AddMarkupContent(66, "\r\n                        ");

                builder.OpenElement(67, "td");
                builder.AddAttribute(68, "data-label", "LAST_USED");
                builder.AddAttribute(69, "class", "text-muted");
                // A key never used shows "Never"; otherwise minutes are included, for example
                // 2024-03-05 14:07, while the Created column shows only the date.
                builder.AddContent(70, key.LastUsedAt?.ToString("yyyy-MM-dd HH:mm") ?? "Never");
                builder.CloseElement();
                builder.AddMarkupContent(71, "\r\n                        ");

                builder.OpenElement(72, "td");
                builder.AddAttribute(73, "data-label", "STATUS");
                builder.OpenElement(74, "span");
                // The tag class and text follow the same IsActive flag, so an active key shows an
                // accent "Active" tag and any other key a neutral "Revoked" tag.
                builder.AddAttribute(75, "class", key.IsActive ? "tag tag-accent" : "tag tag-neutral");
                builder.AddContent(76, key.IsActive ? "Active" : "Revoked");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(77, "\r\n                        ");

                builder.OpenElement(78, "td");
                builder.AddAttribute(79, "data-label", "ACTIONS");
                // Only active keys get a Revoke button; after revoking, the reload shows the row
                // as Revoked with an empty Actions cell.
                if (key.IsActive)
                {
                    builder.OpenElement(80, "button");
                    builder.AddAttribute(81, "class", "btn btn-danger");
                    // foreach gives each iteration its own key variable, so each Revoke lambda
                    // captures its own row's key rather than the last one.
                    builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeactivateKey(key)));
                    builder.AddContent(83, "Revoke");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(84, "\r\n\r\n");

        builder.OpenComponent<Modal>(85);
        // The modal is driven entirely by _showCreateModal; its OnClose and the Cancel button both
        // go through CloseCreateModal.
        builder.AddComponentParameter(86, "IsOpen", _showCreateModal);
        builder.AddComponentParameter(87, "Title", "Generate Access Key");
        builder.AddComponentParameter(88, "OnClose", EventCallback.Factory.Create(this, CloseCreateModal));
        builder.AddAttribute(89, "ChildContent", (RenderFragment)RenderCreateForm);
        // The footer fragment's numbers start at 101 because the form fragment uses 90 to 99,
        // which keeps the page's numbering ascending.
        builder.AddAttribute(100, "FooterContent", (RenderFragment)RenderCreateFooter);
        builder.CloseComponent();
    }

    private void RenderHeaderActions(RenderTreeBuilder actions)
    {
        actions.OpenElement(8, "button");
        actions.AddAttribute(9, "class", "btn btn-secondary");
        actions.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToStorage));
        actions.AddMarkupContent(11, "← Back to Buckets");
        actions.CloseElement();
        actions.AddMarkupContent(12, "\r\n        ");
        actions.OpenElement(13, "button");
        actions.AddAttribute(14, "class", "btn btn-primary");
        actions.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateModal));
        actions.AddContent(16, "+ Generate Key");
        actions.CloseElement();
    }

    private void RenderCreateForm(RenderTreeBuilder form)
    {
        form.OpenElement(90, "div");
        form.AddAttribute(91, "class", "field");
        form.AddMarkupContent(92, "<label>Label (optional)</label>\r\n            ");
        form.OpenElement(93, "input");
        form.AddAttribute(94, "class", "input");
        form.AddAttribute(95, "placeholder", "e.g., laptop-cli");
        form.AddAttribute(96, "value", BindConverter.FormatValue(_newLabel));
        // The binder writes the input's value into _newLabel on change and turns a null value into
        // an empty string, so _newLabel is never null.
        form.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, value => _newLabel = value ?? "", _newLabel));
        // Tells the renderer that the browser updates the input's value attribute itself, so
        // diffing does not fight the user's typing.
        form.SetUpdatesAttributeName("value");
        form.CloseElement();
        form.CloseElement();
        form.AddMarkupContent(98, "\r\n        ");
        form.AddMarkupContent(99, "<p class=\"text-muted\" style=\"font-size:12px\">This key will work for any bucket you've been granted access to, on any node.</p>");
    }

    private void RenderCreateFooter(RenderTreeBuilder footer)
    {
        footer.OpenElement(101, "button");
        footer.AddAttribute(102, "class", "btn btn-secondary");
        footer.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCreateModal));
        footer.AddContent(104, "Cancel");
        footer.CloseElement();
        footer.AddMarkupContent(105, "\r\n        ");
        footer.OpenElement(106, "button");
        footer.AddAttribute(107, "class", "btn btn-primary");
        footer.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateKey));
        footer.AddContent(109, "Generate");
        footer.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The user id is read once, from the authentication state, which the interactive circuit
        // carries too, and captured for later event handlers.
        var userIdStr = (await AuthStateProvider.GetAuthenticationStateAsync()).User
            .FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // If the NameIdentifier claim is missing or not a GUID, the page is denied instead of
        // loading, creating and revoking keys for an empty id.
        if (!Guid.TryParse(userIdStr, out _currentUserId)) { Navigation.NavigateTo("/403"); return; }

        await LoadData();
    }

    private async Task LoadData()
    {
        // Set before the await so a reload triggered by an event shows the loading placeholder
        // while the fetch runs.
        _loading = true;
        _keys = await BucketAccessKeyService.GetForUserAsync(_currentUserId);
        _loading = false;
    }

    private void OpenCreateModal()
    {
        // The label is cleared when the modal opens, not when it closes, so each new open starts
        // blank.
        _newLabel = "";
        _showCreateModal = true;
    }

    private void CloseCreateModal()
    {
        _showCreateModal = false;
    }

    private async Task GenerateKey()
    {
        // The label is trimmed, or sent as null when blank: "  laptop-cli " becomes "laptop-cli",
        // while "   " becomes null.
        var result = await BucketAccessKeyService.CreateKeyAsync(_currentUserId,
            string.IsNullOrWhiteSpace(_newLabel) ? null : _newLabel.Trim());
        // A null result returns without any message; the modal stays open with the typed label, so
        // the user can press Generate again.
        if (result is null) return;

        _newAccessKeyId = result.Value.Key.AccessKeyId;
        _newSecret = result.Value.Secret;
        // The id and secret are stored before the modal closes and the list reloads, so the banner
        // and the refreshed table appear together.
        CloseCreateModal();
        await LoadData();
    }

    private async Task DeactivateKey(BucketAccessKeyDto key)
    {
        // Uses the key's own Id, not the user id; the reload that follows turns the row's tag to
        // Revoked.
        await BucketAccessKeyService.DeactivateKeyAsync(key.Id);
        await LoadData();
    }

    private void GoToStorage()
    {
        Navigation.NavigateTo("/storage");
    }

    /// <summary>
    /// A RenderModeAttribute whose Mode is interactive server rendering; event handlers on this
    /// page need that mode to run.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
