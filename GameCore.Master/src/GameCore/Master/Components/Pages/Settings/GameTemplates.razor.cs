/*
 * Admin-only page at /settings/templates for editing raw game template JSON in a textarea. On
 * initialisation it fetches the text from GameTemplateService, re-indents it when it parses, and
 * shows a status line. The Reload and Save buttons in the page header call LoadJson and SaveJson.
 * Save passes the current textarea text to the service and shows either a success message or the
 * exception message. The markup is built by hand with RenderTreeBuilder, so each sequence number
 * must stay fixed to its position.
 */
using Microsoft.JSInterop;
using System.Linq;
using GameCore.Master.Services;
using GameCore.Master.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;

namespace GameCore.Master.Components.Pages.Settings;

[Authorize(Roles = "Admin")]
[Route("/settings/templates")]
public class GameTemplates : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private GameTemplateService TemplateService { get; set; } = default!;

    private string _jsonContent = "";
    private string _statusMessage = "";
    private bool _isSaving;

    /// <summary>
    /// Sequence numbers jump from 7 to 18 because RenderHeaderActions uses 8 to 17 for the header
    /// buttons, so changes to either method must keep the two ranges apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Game Templates - GameCore")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Game Templates");
        builder.AddComponentParameter(6, "Subtitle", "Edit custom game definitions (games.json)");
        builder.AddComponentParameter(7, "Actions", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\r\n\r\n");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "card");
        builder.AddAttribute(21, "style", "height: calc(100vh - 200px); display: flex; flex-direction: column;");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "style", "display:flex;align-items:center;justify-content:space-between;margin-bottom:var(--space-3)");
        builder.AddMarkupContent(24, "<span class=\"card-title\" style=\"font-size:14px\">JSON Editor</span>");
        // The status span is left out while the message is empty, which is the case until the
        // first load finishes.
        if (!string.IsNullOrEmpty(_statusMessage))
        {
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "text-muted");
            builder.AddAttribute(27, "style", "font-size:13px");
            builder.AddContent(28, _statusMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n\r\n    ");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "style", "flex: 1; padding: 0;");
        builder.OpenElement(32, "textarea");
        builder.AddAttribute(33, "style", "width: 100%; height: 100%; background: #000; color: #00ff00; font-family: monospace; border: none; padding: 16px; resize: none; outline: none;");
        builder.AddAttribute(34, "spellcheck", "false");
        // The value is formatted from _jsonContent, and the onchange binder writes edits back. The
        // field therefore changes only on the change event, not on every keystroke.
        builder.AddAttribute(35, "value", BindConverter.FormatValue(_jsonContent));
        builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, value => _jsonContent = value, _jsonContent));
        // Marks value as updated by the browser, so re-rendering does not overwrite what the user
        // typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderHeaderActions(RenderTreeBuilder actions)
    {
        actions.OpenElement(8, "button");
        actions.AddAttribute(9, "class", "btn btn-secondary");
        actions.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadJson));
        actions.AddMarkupContent(11, "↻ Reload");
        actions.CloseElement();
        actions.AddMarkupContent(12, "\r\n        ");

        actions.OpenElement(13, "button");
        actions.AddAttribute(14, "class", "btn btn-primary");
        actions.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveJson));
        // While a save is in progress the button is disabled and its label changes. This shows
        // once the component re-renders after SaveJson first awaits.
        actions.AddAttribute(16, "disabled", _isSaving);
        actions.AddContent(17, _isSaving ? "Saving..." : "Save Changes");
        actions.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadJson();
    }

    private async Task LoadJson()
    {
        _jsonContent = await TemplateService.GetRawJsonAsync();
        // Pretty print it slightly by re-serializing if it parses
        try
        {
            // Deserialising to object gives a JsonElement. Serialising it again with WriteIndented
            // keeps the content and only changes the whitespace, so {"a":1} becomes three lines
            // with a two-space indent.
            var obj = System.Text.Json.JsonSerializer.Deserialize<object>(_jsonContent);
            _jsonContent = System.Text.Json.JsonSerializer.Serialize(obj, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch { /* Keep as is if invalid */ }
        // This status is set whether or not the re-indenting succeeded.
        _statusMessage = "Loaded from disk.";
    }

    private async Task SaveJson()
    {
        _isSaving = true;
        _statusMessage = "Validating...";
        
        // Every exception from the service is caught here and turned into the status text, so the
        // error shows on the page instead of propagating.
        try 
        {
            await TemplateService.SaveRawJsonAsync(_jsonContent);
            _statusMessage = "Saved & Applied Successfully!";
        }
        catch (Exception ex)
        {
            _statusMessage = $"Error: {ex.Message}";
        }
        
        // This runs after both branches, so the Save button is enabled again whatever the outcome.
        _isSaving = false;
    }
}
