/*
 * Renders an authenticated settings page as a server-interactive Blazor component whose markup is
 * built directly in BuildRenderTree. It has cards for the Discord webhook, notification toggles,
 * password change, Discord account linking, system information and updates. On initialization it
 * reads stored settings through SettingsService, then checks whether the signed-in user's database
 * record carries a Discord ID. Inputs write into private fields on change, and button handlers
 * read those fields, call the injected services and set message fields that the re-render after
 * each handler shows. Settings are stored as strings under "Discord:" keys, with booleans
 * round-tripped through bool.ToString and bool.Parse.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using GameCore.Master.Components.Shared;
using GameCore.Master.Data;
using GameCore.Master.Models;
using GameCore.Master.Services;

namespace GameCore.Master.Components.Pages.Settings;

/// <summary>
/// Only an authenticated user reaches this page, yet the handlers that need the user's ID still
/// check IsAuthenticated before reading claims.
/// </summary>
[Authorize]
[Route("/settings")]
[InteractiveServerRenderMode]
public class Settings : ComponentBase
{
    /// <summary>
    /// The framework sets injected properties before OnInitializedAsync runs; default! only quiets
    /// nullable warnings until then.
    /// </summary>
    [Inject] private UpdateService UpdateService { get; set; } = default!;
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private DiscordLinkService LinkService { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;
    [Inject] private DiscordWebhookService DiscordService { get; set; } = default!;
    [Inject] private SettingsService SettingsService { get; set; } = default!;
    
    // Discord Settings
    private string _discordWebhookUrl = "";
    /// <summary>
    /// The flags start true so the first render, which can happen before LoadSettings finishes,
    /// matches the default LoadSettings uses for a missing value.
    /// </summary>
    private bool _notifyServerStart = true;
    private bool _notifyServerStop = true;
    private bool _notifyServerCrash = true;
    private bool _notifyNodeConnect = true;
    private bool _notifyNodeDisconnect = true;
    /// <summary>
    /// Shared by saving the webhook, testing it and saving notification flags, so whichever of
    /// these ran last decides the text and, through _discordSuccess, its colour.
    /// </summary>
    private string? _discordMessage;
    private bool _discordSuccess;
    
    // Password Change
    private string _currentPassword = "";
    private string _newPassword = "";
    private string _confirmPassword = "";
    private string? _passwordMessage;
    private bool _passwordSuccess;
    
    // Account Linking
    private string? _linkingToken;
    private bool _isDiscordLinked;
    private string? _discordId;

    // System Updates
    private UpdateManifest? _updateManifest;
    private bool _checkingUpdates;
    private string? _updateMessage;

    /// <summary>
    /// These are spliced into AddMarkupContent strings, which go to the page as raw markup, so they
    /// must stay valid inside a double-quoted attribute.
    /// </summary>
    private const string CardTitleStyle = "font-size:14px;margin-bottom:var(--space-3)";
    private const string CheckboxLabelStyle = "display:flex;align-items:center;gap:var(--space-2);cursor:pointer";
    private const string InfoRowStyle = "display:flex;justify-content:space-between;padding:var(--space-2) 0;border-bottom:1px solid var(--color-divider)";

    /// <summary>
    /// Each frame's sequence number is a fixed literal that the diff uses to match frames between
    /// renders, so a number must stay tied to its position here, stay unique and rise in the order
    /// written; each conditional branch uses its own range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle's ChildContent fragment becomes the browser tab's title.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Settings - GameCore")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Settings");
        builder.AddComponentParameter(6, "Subtitle", "Configure your GameCore instance");
        builder.CloseComponent();

        // This grid-2 container wraps every card and is closed by the last CloseElement in this
        // method.
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "grid-2");

        // Discord Integration
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card");
        builder.AddMarkupContent(12, $"<div class=\"card-title\" style=\"{CardTitleStyle}\">Discord Integration</div>");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "field");
        builder.AddMarkupContent(15, "<label>Webhook URL</label>");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "text");
        builder.AddAttribute(18, "class", "input");
        builder.AddAttribute(19, "placeholder", "https://discord.com/api/webhooks/...");
        // FormatValue turns the field into the attribute value; the binder writes the posted
        // string back on change, so the field updates when the input commits, not on each
        // keystroke.
        builder.AddAttribute(20, "value", BindConverter.FormatValue(_discordWebhookUrl));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, value => _discordWebhookUrl = value, _discordWebhookUrl));
        // Tells the renderer the onchange event updates the value attribute, so it keeps the
        // browser's typed text and the field in step instead of overwriting it.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(23, "<p class=\"text-muted\" style=\"font-size:12px;margin-top:4px\">Receive notifications for server events (start, stop, crash)</p>");
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "style", "display:flex;gap:var(--space-2);margin-top:var(--space-3)");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "btn btn-primary");
        // Creating the callback with this as receiver makes ComponentBase re-render when the
        // handler's task finishes, which is how the message set by the handler appears.
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDiscordSettings));
        builder.AddContent(30, "Save Discord Settings");
        builder.CloseElement();
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "btn btn-secondary");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestDiscordWebhook));
        builder.AddContent(35, "Test Webhook");
        builder.CloseElement();
        builder.CloseElement();

        // Shown only when non-empty and left in place until a later handler overwrites it.
        if (!string.IsNullOrEmpty(_discordMessage))
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", DiscordMessageClass);
            builder.AddAttribute(38, "style", "display:block;margin-top:var(--space-3)");
            builder.AddContent(39, _discordMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Notification Events
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "card");
        builder.AddMarkupContent(43, $"<div class=\"card-title\" style=\"{CardTitleStyle}\">Notification Events</div>");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "style", "display:flex;flex-direction:column;gap:var(--space-3)");

        builder.OpenElement(46, "label");
        builder.AddAttribute(47, "style", CheckboxLabelStyle);
        builder.OpenElement(48, "input");
        builder.AddAttribute(49, "type", "checkbox");
        // For a checkbox the bool is bound to checked and the binder parses the change event back
        // into a bool.
        builder.AddAttribute(50, "checked", BindConverter.FormatValue(_notifyServerStart));
        builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, value => _notifyServerStart = value, _notifyServerStart));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(53, "<span>Server Started</span>");
        builder.CloseElement();

        builder.OpenElement(55, "label");
        builder.AddAttribute(56, "style", CheckboxLabelStyle);
        builder.OpenElement(57, "input");
        builder.AddAttribute(58, "type", "checkbox");
        builder.AddAttribute(59, "checked", BindConverter.FormatValue(_notifyServerStop));
        builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, value => _notifyServerStop = value, _notifyServerStop));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(62, "<span>Server Stopped</span>");
        builder.CloseElement();

        builder.OpenElement(64, "label");
        builder.AddAttribute(65, "style", CheckboxLabelStyle);
        builder.OpenElement(66, "input");
        builder.AddAttribute(67, "type", "checkbox");
        builder.AddAttribute(68, "checked", BindConverter.FormatValue(_notifyServerCrash));
        builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, value => _notifyServerCrash = value, _notifyServerCrash));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(71, "<span>Server Crashed</span>");
        builder.CloseElement();

        builder.OpenElement(73, "label");
        builder.AddAttribute(74, "style", CheckboxLabelStyle);
        builder.OpenElement(75, "input");
        builder.AddAttribute(76, "type", "checkbox");
        builder.AddAttribute(77, "checked", BindConverter.FormatValue(_notifyNodeConnect));
        builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, value => _notifyNodeConnect = value, _notifyNodeConnect));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(80, "<span>Node Connected</span>");
        builder.CloseElement();

        builder.OpenElement(82, "label");
        builder.AddAttribute(83, "style", CheckboxLabelStyle);
        builder.OpenElement(84, "input");
        builder.AddAttribute(85, "type", "checkbox");
        builder.AddAttribute(86, "checked", BindConverter.FormatValue(_notifyNodeDisconnect));
        builder.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder(this, value => _notifyNodeDisconnect = value, _notifyNodeDisconnect));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(89, "<span>Node Disconnected</span>");
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "style", "margin-top:var(--space-3)");
        builder.OpenElement(93, "button");
        builder.AddAttribute(94, "class", "btn btn-primary");
        // The flags are saved only by this button; toggling a checkbox changes just the field.
        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveNotificationSettings));
        builder.AddContent(96, "Save Notification Settings");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Change Password
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "card");
        builder.AddMarkupContent(100, $"<div class=\"card-title\" style=\"{CardTitleStyle}\">Change Password</div>");

        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "field");
        builder.AddMarkupContent(103, "<label>Current Password</label>");
        builder.OpenElement(104, "input");
        // The browser masks the text, but each change still sends the value to the server into the
        // bound field.
        builder.AddAttribute(105, "type", "password");
        builder.AddAttribute(106, "class", "input");
        builder.AddAttribute(107, "value", BindConverter.FormatValue(_currentPassword));
        builder.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, value => _currentPassword = value, _currentPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "field");
        builder.AddMarkupContent(112, "<label>New Password</label>");
        builder.OpenElement(113, "input");
        builder.AddAttribute(114, "type", "password");
        builder.AddAttribute(115, "class", "input");
        builder.AddAttribute(116, "value", BindConverter.FormatValue(_newPassword));
        builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, value => _newPassword = value, _newPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "field");
        builder.AddMarkupContent(121, "<label>Confirm New Password</label>");
        builder.OpenElement(122, "input");
        builder.AddAttribute(123, "type", "password");
        builder.AddAttribute(124, "class", "input");
        builder.AddAttribute(125, "value", BindConverter.FormatValue(_confirmPassword));
        builder.AddAttribute(126, "onchange", EventCallback.Factory.CreateBinder(this, value => _confirmPassword = value, _confirmPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(128, "button");
        builder.AddAttribute(129, "class", "btn btn-primary");
        builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangePassword));
        builder.AddContent(131, "Change Password");
        builder.CloseElement();

        if (!string.IsNullOrEmpty(_passwordMessage))
        {
            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", PasswordMessageClass);
            builder.AddAttribute(134, "style", "display:block;margin-top:var(--space-3)");
            builder.AddContent(135, _passwordMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Link Accounts
        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "card");
        builder.AddMarkupContent(139, $"<div class=\"card-title\" style=\"{CardTitleStyle}\">Link Accounts</div>");
        builder.AddMarkupContent(140, "<p class=\"text-muted\" style=\"font-size:13px\">Link your Discord account to manage servers remotely.</p>");

        // No token yet: offer the button; once GenerateLinkToken sets one, the button disappears
        // for the life of this component.
        if (_linkingToken == null)
        {
            builder.OpenElement(141, "button");
            builder.AddAttribute(142, "class", "btn btn-primary");
            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateLinkToken));
            builder.AddContent(144, "Generate Link Token");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "style", "background:var(--color-neutral-900);padding:var(--space-4);border-radius:var(--radius-md);text-align:center;margin-top:var(--space-2);border:1px dashed var(--color-neutral-700)");
            builder.OpenElement(147, "span");
            builder.AddAttribute(148, "class", "text-mono");
            builder.AddAttribute(149, "style", "font-size:22px;font-weight:700;color:var(--color-accent);letter-spacing:2px");
            // AddContent encodes its text as HTML, unlike AddMarkupContent, so the token cannot
            // inject markup.
            builder.AddContent(150, _linkingToken);
            builder.CloseElement();
            builder.OpenElement(152, "p");
            builder.AddAttribute(153, "class", "text-muted");
            builder.AddAttribute(154, "style", "font-size:12px;margin-top:var(--space-2)");
            builder.AddContent(155, "Run ");
            builder.OpenElement(156, "code");
            builder.AddContent(157, "/link ");
            builder.AddContent(158, _linkingToken);
            builder.CloseElement();
            // The time limit is only displayed text; this component keeps the token shown with no
            // timer of its own.
            builder.AddContent(159, " in Discord within 15 minutes.");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Set only by CheckLinkStatus during initialization, so linking through Discord after the
        // page loads shows here only when the component is created again.
        if (_isDiscordLinked)
        {
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "tag tag-accent");
            builder.AddAttribute(162, "style", "display:block;margin-top:var(--space-3)");
            // A constant string, so raw markup here carries no user input.
            builder.AddMarkupContent(163, "✓ Your account is linked to Discord ID: ");
            builder.OpenElement(164, "code");
            builder.AddContent(165, _discordId);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // System Information
        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "card");
        builder.AddMarkupContent(169, $"<div class=\"card-title\" style=\"{CardTitleStyle}\">System Information</div>");

        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "style", "display:flex;flex-direction:column;gap:var(--space-2);font-size:13px");

        builder.OpenElement(172, "div");
        builder.AddAttribute(173, "style", InfoRowStyle);
        builder.AddMarkupContent(174, "<span class=\"text-muted\">Version</span>");
        builder.OpenElement(175, "span");
        builder.AddContent(176, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3));
        builder.AddContent(177, " (Discord Bot)");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "style", InfoRowStyle);
        builder.AddMarkupContent(181, "<span class=\"text-muted\">.NET Runtime</span>");
        builder.OpenElement(182, "span");
        // Environment.Version is passed as an object and rendered through its ToString.
        builder.AddContent(183, Environment.Version);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(185, "div");
        // Same as InfoRowStyle minus the bottom border, since this is the last row.
        builder.AddAttribute(186, "style", "display:flex;justify-content:space-between;padding:var(--space-2) 0");
        builder.AddMarkupContent(187, "<span class=\"text-muted\">Server OS</span>");
        builder.OpenElement(188, "span");
        builder.AddContent(189, System.Runtime.InteropServices.RuntimeInformation.OSDescription);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // System Updates
        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "card");
        builder.AddMarkupContent(193, $"<div class=\"card-title\" style=\"{CardTitleStyle}\">System Updates</div>");

        builder.OpenElement(194, "p");
        builder.AddAttribute(195, "class", "text-muted");
        builder.AddAttribute(196, "style", "font-size:13px");
        builder.AddContent(197, "Current Version: ");
        builder.OpenElement(198, "strong");
        builder.AddContent(199, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3));
        builder.CloseElement();
        builder.CloseElement();

        // A manifest means a newer version is known, so show its details and the install button
        // instead of the check button.
        if (_updateManifest != null)
        {
            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "tag tag-accent");
            builder.AddAttribute(202, "style", "display:block;margin:var(--space-3) 0");
            builder.OpenElement(203, "strong");
            builder.AddContent(204, "New Version Available: ");
            builder.AddContent(205, _updateManifest.LatestVersion);
            builder.CloseElement();
            builder.AddMarkupContent(206, "<br>Released: ");
            // ToShortDateString formats with the current culture of the server thread.
            builder.AddContent(207, _updateManifest.ReleaseDate.ToShortDateString());
            builder.AddMarkupContent(208, "<br>");
            // Release notes are encoded text, so any markup in them shows literally.
            builder.AddContent(209, _updateManifest.ReleaseNotes);
            builder.CloseElement();
            builder.OpenElement(211, "button");
            builder.AddAttribute(212, "class", "btn btn-primary");
            builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TriggerMasterUpdate));
            builder.AddContent(214, "Install Update & Restart Master");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "style", "display:flex;gap:var(--space-3);align-items:center;margin-top:var(--space-3)");
            builder.OpenElement(217, "button");
            builder.AddAttribute(218, "class", "btn btn-secondary");
            builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckForUpdates));
            // The renderer omits a boolean attribute that is false, so the button is enabled
            // unless a check is running.
            builder.AddAttribute(220, "disabled", _checkingUpdates);
            builder.AddContent(221, _checkingUpdates ? "Checking..." : "Check for Updates");
            builder.CloseElement();
            if (_updateMessage != null)
            {
                builder.OpenElement(222, "span");
                builder.AddAttribute(223, "class", "text-muted");
                builder.AddAttribute(224, "style", "font-size:12px");
                builder.AddContent(225, _updateMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Settings load before the link check; the first await lets a render show field defaults, and
    /// an exception in LoadSettings stops CheckLinkStatus from running.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadSettings();
        await CheckLinkStatus();
    }
    
    /// <summary>
    /// Picks the accent or danger tag style from the success flag set alongside each message.
    /// </summary>
    private string DiscordMessageClass => _discordSuccess ? "tag tag-accent" : "tag tag-danger";
    private string PasswordMessageClass => _passwordSuccess ? "tag tag-accent" : "tag tag-danger";

    /// <summary>
    /// The event pipeline renders once when the handler first yields and again when its task ends,
    /// so the states set here show in between.
    /// </summary>
    private async Task CheckForUpdates()
    {
        // Set before the await so the render during the wait shows a disabled "Checking..."
        // button; clearing the message hides an old result.
        _checkingUpdates = true;
        _updateMessage = null;
        try
        {
            _updateManifest = await UpdateService.CheckForUpdatesAsync();
            // A null manifest is read as no newer version.
            if (_updateManifest == null)
            {
                _updateMessage = "You are running the latest version.";
            }
        }
        catch (Exception ex)
        {
            // If the call throws, the assignment never happens, so _updateManifest keeps its
            // earlier null and the check button stays.
            _updateMessage = $"Error checking for updates: {ex.Message}";
        }
        finally
        {
            // In finally so the button is re-enabled on both success and failure.
            _checkingUpdates = false;
        }
    }

    /// <summary>
    /// The guard matters only for calls made without a manifest, since the button exists only when
    /// one is set; nothing from the update call is shown.
    /// </summary>
    private async Task TriggerMasterUpdate()
    {
        if (_updateManifest == null) return;
        await UpdateService.TriggerMasterUpdateAsync();
    }

    private async Task CheckLinkStatus()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        if (user.Identity?.IsAuthenticated == true)
        {
            // A missing NameIdentifier claim falls back to the Guid.Empty string so Guid.Parse
            // gets a well-formed value; a claim that is not a GUID makes Guid.Parse throw.
            var userIdStr = user.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? Guid.Empty.ToString();
            var userId = Guid.Parse(userIdStr);
            
            // A fresh context per call from the factory, disposed at the end of this scope, keeps
            // this long-lived component from sharing one context across events.
            await using var db = await DbFactory.CreateDbContextAsync();
            // FindAsync looks the user up by primary key; a missing user or a null DiscordId
            // leaves the linked state unchanged.
            var localUser = await db.Users.FindAsync(userId);
            if (localUser != null && localUser.DiscordId != null)
            {
                _isDiscordLinked = true;
                _discordId = localUser.DiscordId.ToString();
            }
        }
    }

    /// <summary>
    /// When the user is not authenticated, the token stays null and the button stays visible.
    /// </summary>
    private async Task GenerateLinkToken()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        if (user.Identity?.IsAuthenticated == true)
        {
            var userIdStr = user.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? Guid.Empty.ToString();
            var userId = Guid.Parse(userIdStr);
            // The token is only stored and displayed here; how it is tied to userId is up to
            // DiscordLinkService.
            _linkingToken = LinkService.GenerateLinkToken(userId);
        }
    }

    /// <summary>
    /// A missing value becomes the default: "" for the URL and "true" for each flag; bool.Parse
    /// takes "True" or "false" in any case, so a stored "False" loads as false, and any other text
    /// throws.
    /// </summary>
    private async Task LoadSettings()
    {
        var webhook = await SettingsService.GetValueAsync("Discord:WebhookUrl");
        _discordWebhookUrl = webhook ?? "";

        var start = await SettingsService.GetValueAsync("Discord:NotifyServerStart");
        _notifyServerStart = bool.Parse(start ?? "true");

        var stop = await SettingsService.GetValueAsync("Discord:NotifyServerStop");
        _notifyServerStop = bool.Parse(stop ?? "true");

        var crash = await SettingsService.GetValueAsync("Discord:NotifyServerCrash");
        _notifyServerCrash = bool.Parse(crash ?? "true");

        var nodeConnect = await SettingsService.GetValueAsync("Discord:NotifyNodeConnect");
        _notifyNodeConnect = bool.Parse(nodeConnect ?? "true");

        var nodeDisconnect = await SettingsService.GetValueAsync("Discord:NotifyNodeDisconnect");
        _notifyNodeDisconnect = bool.Parse(nodeDisconnect ?? "true");
    }

    /// <summary>
    /// Saves only the webhook URL, an empty one included; the notification flags have their own
    /// save button.
    /// </summary>
    private async Task SaveDiscordSettings()
    {
        try
        {
            await SettingsService.SetValueAsync("Discord:WebhookUrl", _discordWebhookUrl);
            
            _discordSuccess = true;
            _discordMessage = "Discord settings saved successfully!";
        }
        catch (Exception ex)
        {
            _discordSuccess = false;
            _discordMessage = $"Failed to save settings: {ex.Message}";
        }
    }

    /// <summary>
    /// Tests the URL currently in the field, which need not have been saved yet.
    /// </summary>
    private async Task TestDiscordWebhook()
    {
        if (string.IsNullOrEmpty(_discordWebhookUrl))
        {
            _discordSuccess = false;
            _discordMessage = "Please enter a webhook URL first";
            return;
        }

        try
        {
            await DiscordService.SendTestNotificationAsync(_discordWebhookUrl);
            _discordSuccess = true;
            _discordMessage = "Test message sent to Discord!";
        }
        catch (Exception ex)
        {
            _discordSuccess = false;
            _discordMessage = $"Failed to send test message: {ex.Message}";
        }
    }

    /// <summary>
    /// The writes run in order, so if one throws, the earlier ones stay stored and the later ones
    /// are not attempted; bool.ToString writes "True" or "False", which LoadSettings parses back.
    /// </summary>
    private async Task SaveNotificationSettings()
    {
        try
        {
            await SettingsService.SetValueAsync("Discord:NotifyServerStart", _notifyServerStart.ToString());
            await SettingsService.SetValueAsync("Discord:NotifyServerStop", _notifyServerStop.ToString());
            await SettingsService.SetValueAsync("Discord:NotifyServerCrash", _notifyServerCrash.ToString());
            await SettingsService.SetValueAsync("Discord:NotifyNodeConnect", _notifyNodeConnect.ToString());
            await SettingsService.SetValueAsync("Discord:NotifyNodeDisconnect", _notifyNodeDisconnect.ToString());
        }
        catch (Exception ex)
        {
            // Failures use the Discord card's message fields, so the text appears in the Discord
            // Integration card.
            _discordSuccess = false;
            _discordMessage = $"Failed to save notification settings: {ex.Message}";
        }
    }

    private async Task ChangePassword()
    {
        // An empty confirmation is not caught here but by the mismatch check next: new "abc" with
        // confirm "" gives "New passwords do not match".
        if (string.IsNullOrEmpty(_currentPassword) || string.IsNullOrEmpty(_newPassword))
        {
            _passwordSuccess = false;
            _passwordMessage = "Please fill in all password fields";
            return;
        }

        if (_newPassword != _confirmPassword)
        {
            _passwordSuccess = false;
            _passwordMessage = "New passwords do not match";
            return;
        }

        // The password of the signed-in user is changed.
        var username = (await AuthStateProvider.GetAuthenticationStateAsync()).User.Identity?.Name ?? "";
        // A false result covers both a wrong current password and any other failure the service
        // reports, hence the combined message.
        var success = await AuthService.ChangePasswordAsync(username, _currentPassword, _newPassword);
        
        if (success)
        {
            _passwordSuccess = true;
            _passwordMessage = "Password changed successfully!";
            // Clearing the fields makes the bound inputs render empty after a successful change.
            _currentPassword = "";
            _newPassword = "";
            _confirmPassword = "";
        }
        else
        {
            _passwordSuccess = false;
            _passwordMessage = "Incorrect current password or other error";
        }
    }

    /// <summary>
    /// Applied to Settings above, this makes the component render interactively on the server, so
    /// its fields persist and its handlers run for as long as the connection lasts.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
