/*
 * Shows the signed-in user's Git access tokens as a table, and lets the user generate new tokens
 * and revoke active ones. The markup is built by hand in BuildRenderTree from fields that hold all
 * the page state: the token list, a loading flag, the create dialog's inputs and visibility, and
 * the one-time raw token. OnInitializedAsync resolves the user id from the authentication state
 * and then loads the list through GitAccessTokenService. Generating or revoking first calls the
 * service and then reloads the whole list, so the table always shows the service's current state
 * rather than a local edit.
 */
using System.Globalization;
using System.Security.Claims;
using GameCore.Master.Components.Shared;
using GameCore.Master.Models;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace GameCore.Master.Components.Pages.Git;

/// <summary>
/// User's Git access tokens page.
/// </summary>
[Route("/git/tokens")]
[InteractiveServerRenderMode]
public class AccessTokens : ComponentBase
{
    /// <summary>
    /// These properties are filled by dependency injection before initialization runs; the null!
    /// initializers only quiet nullability warnings until then.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private GitAccessTokenService GitAccessTokenService { get; set; } = null!;

    /// <summary>
    /// Each LoadData replaces this list as a whole instead of editing it, so revoked tokens stay in
    /// it and are marked rather than removed.
    /// </summary>
    private List<GitAccessTokenDto> _tokens = [];
    /// <summary>
    /// Starts true so the first render, which happens before the fetch finishes, shows the loading
    /// message instead of the "no tokens" empty state.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set once in OnInitializedAsync and then used as the owner for both listing and creating
    /// tokens.
    /// </summary>
    private Guid _currentUserId;

    /// <summary>
    /// These inputs belong to the create dialog; OpenCreateModal resets them each time it opens it.
    /// </summary>
    private string _newName = "";
    private DateTime? _newExpiresAt;

    private bool _showCreateModal;
    /// <summary>
    /// Non-null only between a successful generation and Acknowledge, and the banner below shows
    /// only in that window.
    /// </summary>
    private string? _newToken;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match frames between renders;
        // the same numbers repeat for each row of the loop, which is how Blazor diffs repeated
        // content.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, "Access Tokens - GameCore")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Access Tokens");
        builder.AddComponentParameter(6, "Subtitle", "Manage your Git personal access tokens");
        // Fragment that PageHeader renders as its action area; the buttons inside it still call
        // methods of this page.
        builder.AddAttribute(7, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenElement(8, "button");
            actions.AddAttribute(9, "class", "btn btn-secondary");
            // Passing this as the receiver makes the page re-render after the handler finishes, so
            // state changes show up without an explicit StateHasChanged.
            actions.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToGit));
            actions.AddMarkupContent(11, "← Back to Repositories");
            actions.CloseElement();
            actions.AddMarkupContent(12, "\r\n        ");
            actions.OpenElement(13, "button");
            actions.AddAttribute(14, "class", "btn btn-primary");
            actions.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateModal));
            actions.AddContent(16, "+ Generate Token");
            actions.CloseElement();
        }));
        builder.CloseComponent();

        // Placed above the table so a freshly generated token is shown first after the list
        // reloads.
        if (_newToken is not null)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "card");
            builder.AddAttribute(19, "style", "margin-bottom:var(--space-4);border:1px solid var(--color-accent)");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "style", "display:flex;align-items:center;justify-content:space-between");
            builder.AddMarkupContent(22, "<span class=\"card-title\" style=\"font-size:14px;color:var(--color-accent-300)\">Access Token Generated</span>\r\n            ");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "btn btn-secondary");
            // Clearing the field and then re-rendering removes the banner, and nothing else holds
            // the raw token.
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _newToken = null));
            builder.AddContent(26, "Acknowledge");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(27, "\r\n        ");
            builder.AddMarkupContent(28, "<p class=\"text-muted\" style=\"font-size:13px\">Save this token now. It will not be shown again. Use it as the password (any username works) when cloning or pushing over HTTPS.</p>\r\n        ");

            builder.OpenElement(29, "code");
            builder.AddAttribute(30, "class", "text-mono");
            builder.AddAttribute(31, "style", "display:block;background:var(--color-bg);padding:var(--space-3);border-radius:var(--radius-md);border:1px solid var(--color-accent);color:var(--color-accent-300);word-break:break-all");
            builder.AddContent(32, _newToken);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "card");
        // Checked before emptiness, so while a fetch is running an empty list is not reported as
        // "no tokens yet".
        if (_loading)
        {
            builder.AddMarkupContent(35, "<div class=\"empty-state\">Loading tokens...</div>");
        }
        else if (!_tokens.Any())
        {
            builder.AddMarkupContent(36, "<div class=\"empty-state\"><div class=\"empty-icon\">🔑</div>\r\n            <div>No access tokens yet</div>\r\n            <div class=\"text-muted\">Generate a token to authenticate `git clone`/`push` over HTTPS.</div></div>");
        }
        else
        {
            builder.OpenElement(37, "table");
            builder.AddAttribute(38, "class", "gc-table table");
            builder.AddMarkupContent(39, "<thead><tr><th>Name</th><th>Created</th><th>Expires</th><th>Last Used</th><th>Status</th><th>Actions</th></tr></thead>\r\n            ");
            builder.OpenElement(40, "tbody");
            foreach (var token in _tokens)
            {
                builder.OpenElement(41, "tr");

                builder.OpenElement(42, "td");
                builder.AddAttribute(43, "data-label", "NAME");
                builder.AddAttribute(44, "style", "font-weight:500");
                builder.AddContent(45, token.Name);
                builder.CloseElement();
                builder.AddMarkupContent(46, "\r\n                        ");

                builder.OpenElement(47, "td");
                builder.AddAttribute(48, "data-label", "CREATED");
                builder.AddAttribute(49, "class", "text-muted");
                builder.AddContent(50, token.CreatedAt.ToString("yyyy-MM-dd"));
                builder.CloseElement();
                builder.AddMarkupContent(51, "\r\n                        ");

                builder.OpenElement(52, "td");
                builder.AddAttribute(53, "data-label", "EXPIRES");
                builder.AddAttribute(54, "class", "text-muted");
                // A null expiry means the token does not expire and is shown as "Never".
                builder.AddContent(55, token.ExpiresAt?.ToString("yyyy-MM-dd") ?? "Never");
                builder.CloseElement();
                builder.AddMarkupContent(56, "\r\n                        ");

                builder.OpenElement(57, "td");
                builder.AddAttribute(58, "data-label", "LAST_USED");
                builder.AddAttribute(59, "class", "text-muted");
                // Shows the time as well as the date, and "Never" when the token has not been used
                // yet.
                builder.AddContent(60, token.LastUsedAt?.ToString("yyyy-MM-dd HH:mm") ?? "Never");
                builder.CloseElement();
                builder.AddMarkupContent(61, "\r\n                        ");

                builder.OpenElement(62, "td");
                builder.AddAttribute(63, "data-label", "STATUS");
                builder.OpenElement(64, "span");
                // Revoked tokens get a neutral tag and active ones an accent tag, matching the
                // label text.
                builder.AddAttribute(65, "class", token.IsRevoked ? "tag tag-neutral" : "tag tag-accent");
                builder.AddContent(66, token.IsRevoked ? "Revoked" : "Active");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(67, "\r\n                        ");

                builder.OpenElement(68, "td");
                builder.AddAttribute(69, "data-label", "ACTIONS");
                // Only active tokens get a Revoke button, so an already revoked token cannot be
                // revoked again from this page.
                if (!token.IsRevoked)
                {
                    builder.OpenElement(70, "button");
                    builder.AddAttribute(71, "class", "btn btn-danger");
                    // The foreach variable is a fresh variable on each iteration, so every
                    // button's lambda revokes the token of its own row.
                    builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokeToken(token)));
                    builder.AddContent(73, "Revoke");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(74, "\r\n\r\n");

        builder.OpenComponent<Modal>(75);
        // Whether the dialog is open depends only on _showCreateModal; OnClose and Cancel both
        // route to CloseCreateModal.
        builder.AddComponentParameter(76, "IsOpen", _showCreateModal);
        builder.AddComponentParameter(77, "Title", "Generate Access Token");
        builder.AddComponentParameter(78, "OnClose", EventCallback.Factory.Create(this, CloseCreateModal));
        builder.AddAttribute(79, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(80, "div");
            body.AddAttribute(81, "class", "field");
            body.AddMarkupContent(82, "<label>Name</label>\r\n            ");
            body.OpenElement(83, "input");
            body.AddAttribute(84, "class", "input");
            body.AddAttribute(85, "placeholder", "e.g., laptop-cli");
            // This is a two-way binding written out by hand: the value is formatted into the
            // input, the onchange binder writes the text back into _newName, and
            // SetUpdatesAttributeName marks value as changed by the browser. The field is updated
            // on change, when the input commits, not on each keystroke.
            body.AddAttribute(86, "value", BindConverter.FormatValue(_newName));
            body.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder(this, value => _newName = value, _newName));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(88, "\r\n        ");

            body.OpenElement(89, "div");
            body.AddAttribute(90, "class", "field");
            body.AddMarkupContent(91, "<label>Expiration (optional)</label>\r\n            ");
            body.OpenElement(92, "input");
            body.AddAttribute(93, "type", "date");
            body.AddAttribute(94, "class", "input");
            // The date input exchanges yyyy-MM-dd with the invariant culture, so the browser's
            // date format round-trips into a DateTime regardless of server culture; an empty input
            // binds as null, meaning no expiry.
            body.AddAttribute(95, "value", BindConverter.FormatValue(_newExpiresAt, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            body.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this, value => _newExpiresAt = value, _newExpiresAt, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(97, "\r\n        ");

            body.AddMarkupContent(98, "<p class=\"text-muted\" style=\"font-size:12px\">This token works for any repository you've been granted access to.</p>");
        }));
        builder.AddAttribute(99, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenElement(100, "button");
            footer.AddAttribute(101, "class", "btn btn-secondary");
            footer.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCreateModal));
            footer.AddContent(103, "Cancel");
            footer.CloseElement();
            footer.AddMarkupContent(104, "\r\n        ");
            footer.OpenElement(105, "button");
            footer.AddAttribute(106, "class", "btn btn-primary");
            footer.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateToken));
            footer.AddContent(108, "Generate");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once for the component; the first await lets the page render in its loading state
    /// before the token list arrives.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The authentication state carries the signed-in user over the interactive circuit too,
        // where no HTTP context may be available.
        var user = (await AuthStateProvider.GetAuthenticationStateAsync()).User;
        var userIdClaim = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // A missing or unparsable name-identifier claim denies the page instead of loading tokens
        // for an empty id.
        if (!Guid.TryParse(userIdClaim, out _currentUserId)) { Navigation.NavigateTo("/403"); return; }
        await LoadData();
    }

    /// <summary>
    /// The service is queried only by user id, so the list always holds this user's tokens, revoked
    /// ones included.
    /// </summary>
    private async Task LoadData()
    {
        _loading = true;
        _tokens = await GitAccessTokenService.GetForUserAsync(_currentUserId);
        _loading = false;
    }

    /// <summary>
    /// Clearing the inputs before opening stops a previous dialog's name or date from carrying
    /// over.
    /// </summary>
    private void OpenCreateModal()
    {
        _newName = "";
        _newExpiresAt = null;
        _showCreateModal = true;
    }

    /// <summary>
    /// Only hides the dialog; its inputs stay as they are until the next OpenCreateModal resets
    /// them.
    /// </summary>
    private void CloseCreateModal() => _showCreateModal = false;

    private async Task GenerateToken()
    {
        // A blank or whitespace-only name makes Generate do nothing, and the dialog stays open for
        // correction.
        if (string.IsNullOrWhiteSpace(_newName)) return;

        // The name is sent trimmed, so "  laptop-cli " is stored as "laptop-cli"; the blank check
        // above already rejected names that would trim to empty.
        var result = await GitAccessTokenService.CreateTokenAsync(
            _currentUserId,
            _newName.Trim(),
            _newExpiresAt);
        // The result is a nullable value, so .Value below is read only after this check; on null
        // the dialog stays open and no banner appears.
        if (result is null) return;

        // RawToken of the service result is the plain token text. It exists only in this field: the
        // banner shows it until Acknowledge sets it to null, and a reload of the page does not
        // bring it back.
        _newToken = result.Value.RawToken;
        // The dialog is closed before the reload so it is gone when the page re-renders with the
        // new row and the banner.
        CloseCreateModal();
        await LoadData();
    }

    /// <summary>
    /// Revokes by id through the service and then reloads, so the row's status tag and button come
    /// from the stored state.
    /// </summary>
    private async Task RevokeToken(GitAccessTokenDto token)
    {
        await GitAccessTokenService.RevokeTokenAsync(token.Id);
        await LoadData();
    }

    /// <summary>
    /// Back button target, used by the header's "Back to Repositories" action.
    /// </summary>
    private void GoToGit() => Navigation.NavigateTo("/git");

    /// <summary>
    /// Subclasses the abstract RenderModeAttribute and supplies the InteractiveServer mode, so the
    /// page runs on the server over an interactive circuit where its onclick and onchange handlers
    /// can be called.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
