/*
 * Renders one Git repository's page at /git/{Slug}, building the markup by hand with
 * RenderTreeBuilder instead of Razor markup. On initialization it reads the user id from claims
 * and loads the repository by slug. It then loads the branches, the root tree of the default
 * branch, the README and the contributors through GitRepoService. Private fields drive what is
 * drawn: _activeTab picks the code, commits or branches panel; inside the code panel _viewingEntry
 * switches from the folder listing to a file view, and _editing turns that view into an editor.
 * Event handlers change those fields and reload the tree and README for the current ref and path,
 * and Blazor re-renders after each handler. Saving an edit commits that single file through the
 * service and then reloads the tree.
 */
using GameCore.Master.Components.Shared;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using System.Security.Claims;
using System.Text.RegularExpressions;

namespace GameCore.Master.Components.Pages.Git;

/// <summary>
/// The Slug route segment binds to the Slug parameter, and the render mode attribute is the nested
/// class at the end, which selects interactive server rendering so the event handlers below run on
/// the server.
/// </summary>
[Route("/git/{Slug}")]
[InteractiveServerRenderMode]
public class GitRepoDetail : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private GitRepoService GitRepoService { get; set; } = null!;

    /// <summary>
    /// Read only in LoadRepoAsync, which only OnInitializedAsync calls.
    /// </summary>
    [Parameter] public string Slug { get; set; } = "";

    /// <summary>
    /// Null until the load finishes. BuildRenderTree shows a placeholder and returns early while it
    /// is null, which is why the render methods and handlers further down can use _repo! without a
    /// check.
    /// </summary>
    private GitRepoDto? _repo;
    /// <summary>
    /// Set from the NameIdentifier claim, then passed to GetBySlugAsync and CommitFileAsync.
    /// </summary>
    private Guid _currentUserId;

    /// <summary>
    /// Holds one of "code", "commits" or "branches". Any other value renders no panel inside the
    /// card.
    /// </summary>
    private string _activeTab = "code";
    private string _cloneUrl = "";
    /// <summary>
    /// Starts as "main", is replaced by the repository's default branch on load, and later by the
    /// dropdown choice. Every tree, README, file, log, contributor, commit and raw-download call
    /// uses it.
    /// </summary>
    private string _currentRef = "main";
    /// <summary>
    /// An empty string means the repository root. Otherwise it holds segments joined by '/' with no
    /// leading or trailing slash, such as "src/lib".
    /// </summary>
    private string _currentPath = "";

    private List<GitBranchDto> _branches = [];
    /// <summary>
    /// Null means not loaded yet and shows a loading message. An empty list means the folder has
    /// nothing in it.
    /// </summary>
    private List<GitTreeEntryDto>? _tree;
    /// <summary>
    /// Null also marks that a load is needed: SelectCommitsTab fetches only when it is null, and
    /// OnBranchChanged sets it back to null.
    /// </summary>
    private List<GitCommitDto>? _commits;
    /// <summary>
    /// Each pair is a contributor name and that contributor's commit count, shown as is in the
    /// sidebar.
    /// </summary>
    private List<(string Name, int Commits)> _contributors = [];
    /// <summary>
    /// Raw README markdown. It is fetched only at the repository root and set to null in
    /// subfolders.
    /// </summary>
    private string? _readme;
    /// <summary>
    /// The README converted to HTML once per load. It stays default when there is no README text.
    /// </summary>
    private MarkupString _readmeHtml;

    /// <summary>
    /// Static, so it is built once and shared by every instance. DisableHtml keeps raw HTML written
    /// in the markdown from being emitted as HTML.
    /// </summary>
    private static readonly MarkdownPipeline MarkdownPipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();

    /// <summary>
    /// Each tab button gets the primary style only when its tab is active.
    /// </summary>
    private string CodeTabClass => _activeTab == "code" ? ActiveTabClass : InactiveTabClass;
    private string CommitsTabClass => _activeTab == "commits" ? ActiveTabClass : InactiveTabClass;
    private string BranchesTabClass => _activeTab == "branches" ? ActiveTabClass : InactiveTabClass;

    private const string ActiveTabClass = "btn btn-primary";
    private const string InactiveTabClass = "btn btn-ghost";

    /// <summary>
    /// 512 * 1024 = 524,288 bytes. The check in OpenFileAsync is a strict "greater than", so a file
    /// of exactly 524,288 bytes is still fetched and shown.
    /// </summary>
    private const long MaxViewableBytes = 512 * 1024;

    /// <summary>
    /// A non-null value means the code tab shows this file instead of the folder listing.
    /// </summary>
    private GitTreeEntryDto? _viewingEntry;
    /// <summary>
    /// Null while the file is being fetched and never filled for files that are too large. An empty
    /// string means the fetch returned no file.
    /// </summary>
    private string? _viewingContent;
    private bool _viewingIsBinary;
    private bool _viewingTooLarge;

    /// <summary>
    /// While true, the file view shows the textarea and commit controls instead of the read-only
    /// text.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Edit buffer bound to the textarea. It is copied from _viewingContent in StartEdit and sent
    /// by SaveFile.
    /// </summary>
    private string _editContent = "";
    private string _commitMessage = "";
    /// <summary>
    /// True only while CommitFileAsync is awaited. It disables the commit button and changes its
    /// label.
    /// </summary>
    private bool _saving;
    private string? _saveError;

    /// <summary>
    /// The integer in each builder call is the sequence number Blazor's diff uses to match frames
    /// between renders. Every call site keeps its own fixed number, including calls inside loops,
    /// so changing or sharing these numbers changes how updates are matched.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The tab title comes from a fragment, so it updates to the repository name once _repo is
        // loaded.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)RenderTitle);
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", _repo?.Name ?? "Loading...");
        // Shows, for example, "main · Private". While _repo is null the branch part is empty and
        // visibility falls back to "Public".
        builder.AddComponentParameter(7, "Subtitle", _repo?.DefaultBranch + " · " + ((_repo?.IsPrivate ?? false) ? "Private" : "Public"));
        builder.AddComponentParameter(8, "Actions", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();

        // Until the repository loads, only the header and this placeholder render. Returning here
        // keeps the grid, tabs and sidebar, which all dereference _repo, from running.
        if (_repo == null)
        {
            builder.AddMarkupContent(22, "<div class=\"empty-state\">Loading repository...</div>");
            return;
        }

        // A two-column grid at a 2:1 ratio: the tabbed card on the left and the sidebar on the
        // right.
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "gc-2col");
        builder.AddAttribute(25, "style", "grid-template-columns:2fr 1fr");

        builder.OpenElement(26, "div");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "card");
        builder.AddAttribute(29, "style", "margin-bottom:var(--space-4)");

        RenderTabBar(builder);

        // In the code tab an open file takes over the card. The folder listing returns once
        // CloseFileView clears _viewingEntry.
        if (_activeTab == "code")
        {
            if (_viewingEntry != null)
            {
                RenderFileView(builder);
            }
            else
            {
                RenderTreeView(builder);
            }
        }
        else if (_activeTab == "commits")
        {
            RenderCommits(builder);
        }
        else if (_activeTab == "branches")
        {
            RenderBranches(builder);
        }

        // Closes the card first and then the left column, in that order, so the sidebar becomes
        // the grid's second column.
        builder.CloseElement();
        builder.CloseElement();

        RenderSidebar(builder);

        builder.CloseElement();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.AddContent(2, _repo?.Name ?? "Repository");
        builder.AddContent(3, " - GameCore");
    }

    /// <summary>
    /// The branch dropdown appears only when branches were loaded. The Back button always appears.
    /// </summary>
    private void RenderHeaderActions(RenderTreeBuilder builder)
    {
        if (_branches.Any())
        {
            builder.OpenElement(9, "select");
            builder.AddAttribute(10, "class", "input");
            builder.AddAttribute(11, "style", "width:150px");
            // The select's value is set to _currentRef so the dropdown shows the branch whose
            // files are listed.
            builder.AddAttribute(12, "value", _currentRef);
            // OnBranchChanged receives the chosen option's value, which is the branch name.
            builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBranchChanged));
            foreach (var branch in _branches)
            {
                builder.OpenElement(14, "option");
                builder.AddAttribute(15, "value", branch.Name);
                builder.AddMarkupContent(16, "⑂ ");
                builder.AddContent(17, branch.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "btn btn-secondary");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToList));
        builder.AddMarkupContent(21, "← All Repositories");
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the three tab buttons and, pushed to the right, the read-only clone URL with a Copy
    /// button.
    /// </summary>
    private void RenderTabBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "style", "display:flex;align-items:center;gap:var(--space-3);flex-wrap:wrap;margin-bottom:var(--space-3)");

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", CodeTabClass);
        // Switching back to the code tab does not reload, so the tree and README from the last
        // load are shown.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectCodeTab));
        builder.AddContent(35, "Code");
        builder.CloseElement();

        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", CommitsTabClass);
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectCommitsTab));
        builder.AddContent(40, "Commits");
        builder.CloseElement();

        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", BranchesTabClass);
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectBranchesTab));
        builder.AddContent(45, "Branches");
        builder.CloseElement();

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "style", "margin-left:auto;display:flex;gap:var(--space-2);align-items:center");

        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "class", "input text-mono");
        builder.AddAttribute(51, "style", "width:280px;font-size:11.5px");
        builder.AddAttribute(52, "readonly");
        builder.AddAttribute(53, "value", _cloneUrl);
        builder.CloseElement();

        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "class", "btn btn-secondary");
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyCloneUrl));
        builder.AddContent(58, "Copy");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws a path bar first: the slug, which closes the file when clicked, then the file path and
    /// the action buttons. Below it, exactly one body is chosen in this order: too large, loading,
    /// binary, editor, plain text.
    /// </summary>
    private void RenderFileView(RenderTreeBuilder builder)
    {
        var entry = _viewingEntry!;
        var filePath = CurrentFilePath(entry.Name);

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "style", "display:flex;align-items:center;justify-content:space-between;flex-wrap:wrap;gap:var(--space-2);margin-bottom:var(--space-3)");

        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "text-mono");
        builder.AddAttribute(63, "style", "font-size:13px");
        builder.OpenElement(64, "span");
        builder.AddAttribute(65, "style", "cursor:pointer;color:var(--color-accent)");
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseFileView));
        builder.AddContent(67, _repo!.Slug);
        builder.CloseElement();
        builder.OpenElement(69, "span");
        builder.AddContent(70, " / ");
        builder.AddContent(71, filePath);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "style", "display:flex;gap:var(--space-2)");
        // Edit is offered only for files that may be shown as text and only when no edit is
        // already in progress.
        if (!_viewingTooLarge && !_viewingIsBinary && !_editing)
        {
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "class", "btn btn-secondary");
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartEdit));
            builder.AddContent(78, "Edit");
            builder.CloseElement();
        }
        builder.OpenElement(79, "a");
        builder.AddAttribute(80, "class", "btn btn-secondary");
        // Download points at the raw-file endpoint built by RawFileUrl and opens in a new tab. It
        // is offered even for files that are too large or binary.
        builder.AddAttribute(81, "href", RawFileUrl(filePath));
        builder.AddAttribute(82, "target", "_blank");
        builder.AddContent(83, "Download");
        builder.CloseElement();
        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "class", InactiveTabClass);
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseFileView));
        builder.AddContent(88, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Too large is checked first because OpenFileAsync never fetches such files, so
        // _viewingContent stays null. Checking for null first would leave "Loading file..." on
        // screen for good.
        if (_viewingTooLarge)
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "empty-state");
            builder.OpenElement(91, "div");
            builder.AddContent(92, "This file is too large to view in the browser (");
            builder.AddContent(93, UiHelpers.FormatBytes(entry.Size));
            builder.AddContent(94, ").");
            builder.CloseElement();
            builder.AddMarkupContent(96, "<div class=\"text-muted\">Download it instead.</div>");
            builder.CloseElement();
        }
        else if (_viewingContent == null)
        {
            // Null content here means the fetch is still running. A missing file is stored as ""
            // by OpenFileAsync, so it shows as empty text instead.
            builder.AddMarkupContent(97, "<div class=\"empty-state\">Loading file...</div>");
        }
        else if (_viewingIsBinary)
        {
            builder.AddMarkupContent(98, "<div class=\"empty-state\"><div>This is a binary file and can't be displayed.</div><div class=\"text-muted\">Download it instead.</div></div>");
        }
        else if (_editing)
        {
            // Hand-written two-way binding. The value is formatted from _editContent, the change
            // event writes it back, and SetUpdatesAttributeName tells the diff that the browser
            // updates "value" itself so typing is not overwritten. The buffer updates on change,
            // not on each keystroke.
            builder.OpenElement(99, "textarea");
            builder.AddAttribute(100, "class", "input text-mono");
            builder.AddAttribute(101, "style", "width:100%;min-height:420px;font-size:12.5px;line-height:1.5;resize:vertical");
            builder.AddAttribute(102, "value", BindConverter.FormatValue(_editContent));
            builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editContent = value, _editContent));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "style", "display:flex;gap:var(--space-2);align-items:center;margin-top:var(--space-3);flex-wrap:wrap");

            builder.OpenElement(107, "input");
            builder.AddAttribute(108, "class", "input");
            builder.AddAttribute(109, "style", "max-width:320px;flex:1");
            builder.AddAttribute(110, "placeholder", "Commit message");
            builder.AddAttribute(111, "value", BindConverter.FormatValue(_commitMessage));
            // Same binding pattern as the textarea, for the commit message.
            builder.AddAttribute(112, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _commitMessage = value, _commitMessage));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "class", ActiveTabClass);
            builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveFile));
            // Disabled while saving so a second click cannot start a second commit.
            builder.AddAttribute(117, "disabled", _saving);
            builder.AddContent(118, _saving ? "Saving..." : "Commit changes");
            builder.CloseElement();

            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "class", InactiveTabClass);
            builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddContent(123, "Cancel");
            builder.CloseElement();

            builder.CloseElement();

            // The error set by SaveFile shows under the controls until the next save, cancel, edit
            // start or file open clears it.
            if (!string.IsNullOrEmpty(_saveError))
            {
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "tag tag-danger");
                builder.AddAttribute(126, "style", "display:block;margin-top:var(--space-2)");
                builder.AddContent(127, _saveError);
                builder.CloseElement();
            }
        }
        else
        {
            // AddContent text-encodes the file content, so the file's text is shown literally and
            // never parsed as markup.
            builder.OpenElement(128, "pre");
            builder.AddAttribute(129, "class", "text-mono");
            builder.AddAttribute(130, "style", "white-space:pre;overflow-x:auto;font-size:12.5px;line-height:1.5;background:#0d0e16;border:1px solid var(--color-neutral-800);border-radius:var(--radius-md);padding:var(--space-3)");
            builder.AddContent(131, _viewingContent);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Draws clickable path crumbs, then the listing of _tree, then the README when one was loaded
    /// at the root.
    /// </summary>
    private void RenderTreeView(RenderTreeBuilder builder)
    {
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "style", "display:flex;align-items:center;gap:var(--space-2);margin-bottom:var(--space-3);font-size:13px");
        builder.AddAttribute(134, "class", "text-mono");

        builder.OpenElement(135, "span");
        builder.AddAttribute(136, "style", "cursor:pointer;color:var(--color-accent)");
        // The slug crumb returns to the repository root.
        builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToPath("")));
        builder.AddContent(138, _repo!.Slug);
        builder.CloseElement();

        var crumbPath = "";
        // Each crumb links to the path up to and including its own segment. For "src/lib", "src"
        // goes to "src" and "lib" goes to "src/lib".
        foreach (var segment in _currentPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            crumbPath = string.IsNullOrEmpty(crumbPath) ? segment : crumbPath + "/" + segment;
            // crumbPath is declared outside the loop, so a lambda capturing it directly would see
            // only the final full path. Copying it into a per-iteration local gives each crumb its
            // own prefix.
            var target = crumbPath;

            builder.AddMarkupContent(139, "<span> / </span>");
            builder.OpenElement(140, "span");
            builder.AddAttribute(141, "style", "cursor:pointer;color:var(--color-accent)");
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToPath(target)));
            builder.AddContent(143, segment);
            builder.CloseElement();
        }

        builder.CloseElement();

        // Null means the load is still pending, and an empty list means an empty folder. These are
        // kept apart so an empty repository gets its own message.
        if (_tree == null)
        {
            builder.AddMarkupContent(144, "<div class=\"empty-state\">Loading files...</div>");
        }
        else if (!_tree.Any())
        {
            builder.AddMarkupContent(145, "<div class=\"empty-state\">This repository is empty. Push some code to get started.</div>");
        }
        else
        {
            builder.OpenElement(146, "table");
            builder.AddAttribute(147, "class", "gc-table table");
            builder.AddMarkupContent(148, "<thead><tr><th>Name</th><th>Size</th></tr></thead>");
            builder.OpenElement(149, "tbody");

            // Sorting descending by a bool puts folders ("tree") before files, then sorts by name.
            // For example, b.txt, src/, a.md lists as src, a.md, b.txt.
            foreach (var entry in _tree.OrderByDescending(e => e.Type == "tree").ThenBy(e => e.Name))
            {
                var isFolder = entry.Type == "tree";

                builder.OpenElement(150, "tr");
                builder.AddAttribute(151, "style", "cursor:pointer");
                // OnEntryClick decides whether the click opens a folder or a file. The foreach
                // variable is fresh on each pass, so every row captures its own entry.
                builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEntryClick(entry)));

                builder.OpenElement(153, "td");
                builder.AddAttribute(154, "data-label", "NAME");
                builder.AddAttribute(155, "class", "text-mono");
                builder.AddContent(156, isFolder ? "📁" : "📄");
                builder.AddContent(157, " ");
                builder.AddContent(158, entry.Name);
                builder.CloseElement();

                builder.OpenElement(160, "td");
                builder.AddAttribute(161, "data-label", "SIZE");
                builder.AddAttribute(162, "class", "text-muted");
                // Folders show a dash, because a size is only formatted for files.
                builder.AddContent(163, isFolder ? "-" : UiHelpers.FormatBytes(entry.Size));
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // _readme is loaded only at the root, so subfolders never show a README section.
        if (!string.IsNullOrEmpty(_readme))
        {
            builder.AddMarkupContent(164, "<div class=\"hr\"></div>");
            builder.AddMarkupContent(165, "<div class=\"card-title\" style=\"font-size:14px;margin-bottom:var(--space-2)\">README.md</div>");
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "markdown-body");
            // A MarkupString is inserted as raw HTML rather than text, which is why
            // LoadCodeExtrasAsync rewrites link targets before converting.
            builder.AddContent(168, _readmeHtml);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Three states: null means loading, an empty list means no commits, otherwise one row per
    /// commit in the order the service returned.
    /// </summary>
    private void RenderCommits(RenderTreeBuilder builder)
    {
        if (_commits == null)
        {
            builder.AddMarkupContent(169, "<div class=\"empty-state\">Loading commits...</div>");
            return;
        }

        if (!_commits.Any())
        {
            builder.AddMarkupContent(170, "<div class=\"empty-state\">No commits yet</div>");
            return;
        }

        foreach (var commit in _commits)
        {
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "style", "display:flex;align-items:center;justify-content:space-between;padding:var(--space-3) 0;border-bottom:1px solid var(--color-neutral-800)");

            builder.OpenElement(173, "div");
            builder.OpenElement(174, "div");
            builder.AddAttribute(175, "style", "font-size:13.5px;font-weight:500");
            builder.AddContent(176, commit.Message);
            builder.CloseElement();
            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "text-muted");
            builder.AddAttribute(180, "style", "font-size:11.5px;margin-top:2px");
            builder.AddContent(181, commit.Author);
            builder.AddMarkupContent(182, " · ");
            builder.AddContent(183, UiHelpers.RelativeTime(commit.Date));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(185, "span");
            builder.AddAttribute(186, "class", "text-mono text-muted");
            builder.AddAttribute(187, "style", "font-size:11.5px");
            // Shows the first seven characters of the hash. Math.Min keeps shorter strings whole,
            // so "a1b2c3d4e5" shows as "a1b2c3d" and "abc" stays "abc".
            builder.AddContent(188, commit.Hash.Substring(0, Math.Min(7, commit.Hash.Length)));
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Lists every loaded branch with its short commit hash and marks the repository's default
    /// branch.
    /// </summary>
    private void RenderBranches(RenderTreeBuilder builder)
    {
        if (!_branches.Any())
        {
            builder.AddMarkupContent(189, "<div class=\"empty-state\">No branches yet</div>");
            return;
        }

        builder.OpenElement(190, "table");
        builder.AddAttribute(191, "class", "gc-table table");
        builder.AddMarkupContent(192, "<thead><tr><th>Branch</th><th>Commit</th></tr></thead>");
        builder.OpenElement(193, "tbody");

        foreach (var branch in _branches)
        {
            builder.OpenElement(194, "tr");

            builder.OpenElement(195, "td");
            builder.AddAttribute(196, "data-label", "BRANCH");
            builder.AddMarkupContent(197, "⑂ ");
            builder.AddContent(198, branch.Name);
            builder.AddContent(199, " ");
            // An empty string is added for branches that are not the default, so each row adds the
            // same content calls.
            builder.AddContent(200, branch.Name == _repo!.DefaultBranch ? "(default)" : "");
            builder.CloseElement();

            builder.OpenElement(202, "td");
            builder.AddAttribute(203, "data-label", "COMMIT");
            builder.AddAttribute(204, "class", "text-mono text-muted");
            // Shortened the same way as commit hashes: at most seven characters.
            builder.AddContent(205, branch.CommitHash.Substring(0, Math.Min(7, branch.CommitHash.Length)));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Two stacked cards: About, with the description, language, size, branch count and owner, and
    /// Contributors.
    /// </summary>
    private void RenderSidebar(RenderTreeBuilder builder)
    {
        var repo = _repo!;

        builder.OpenElement(207, "div");
        builder.AddAttribute(208, "style", "display:flex;flex-direction:column;gap:var(--space-4)");

        builder.OpenElement(209, "div");
        builder.AddAttribute(210, "class", "card");
        builder.AddMarkupContent(211, "<div class=\"card-title\" style=\"font-size:14px;margin-bottom:var(--space-3)\">About</div>");
        if (!string.IsNullOrEmpty(repo.Description))
        {
            builder.OpenElement(212, "p");
            builder.AddAttribute(213, "class", "text-muted");
            builder.AddAttribute(214, "style", "font-size:13px");
            builder.AddContent(215, repo.Description);
            builder.CloseElement();
        }

        builder.OpenElement(216, "div");
        builder.AddAttribute(217, "style", "display:flex;flex-direction:column;gap:var(--space-2);font-size:13px");

        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "style", "display:flex;justify-content:space-between");
        builder.AddMarkupContent(220, "<span class=\"text-muted\">Language</span>");
        builder.OpenElement(221, "span");
        // Shows an em dash when no primary language is set.
        builder.AddContent(222, repo.PrimaryLanguage ?? "—");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "style", "display:flex;justify-content:space-between");
        builder.AddMarkupContent(226, "<span class=\"text-muted\">Size</span>");
        builder.OpenElement(227, "span");
        builder.AddContent(228, UiHelpers.FormatBytes(repo.SizeBytes));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(230, "div");
        builder.AddAttribute(231, "style", "display:flex;justify-content:space-between");
        builder.AddMarkupContent(232, "<span class=\"text-muted\">Branches</span>");
        builder.OpenElement(233, "span");
        // Counts the branches loaded for the header dropdown, not a separate server count.
        builder.AddContent(234, _branches.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "style", "display:flex;justify-content:space-between");
        builder.AddMarkupContent(238, "<span class=\"text-muted\">Owner</span>");
        builder.OpenElement(239, "span");
        builder.AddContent(240, repo.CreatedByUsername);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(242, "div");
        builder.AddAttribute(243, "class", "card");
        builder.AddMarkupContent(244, "<div class=\"card-title\" style=\"font-size:14px;margin-bottom:var(--space-3)\">Contributors</div>");
        if (!_contributors.Any())
        {
            builder.AddMarkupContent(245, "<div class=\"text-muted\" style=\"font-size:13px\">No contributors yet</div>");
        }
        else
        {
            foreach (var contributor in _contributors)
            {
                builder.OpenElement(246, "div");
                builder.AddAttribute(247, "style", "display:flex;align-items:center;justify-content:space-between;padding:4px 0");
                builder.OpenElement(248, "span");
                builder.AddAttribute(249, "style", "font-size:13px");
                builder.AddContent(250, contributor.Name);
                builder.CloseElement();
                builder.OpenElement(252, "span");
                builder.AddAttribute(253, "class", "text-muted");
                builder.AddAttribute(254, "style", "font-size:12px");
                builder.AddContent(255, contributor.Commits);
                builder.AddContent(256, " commits");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The user id is read once, at initialization, from the authentication state's
    /// NameIdentifier claim.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var userId = authState.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // If the claim is missing or is not a GUID, the page is denied instead of passing an empty
        // id to every service call that takes a user.
        if (!Guid.TryParse(userId, out _currentUserId)) { Navigation.NavigateTo("/403"); return; }

        // Reached only when the claim parsed, so the repository is never requested with an empty
        // user id.
        await LoadRepoAsync();
    }

    /// <summary>
    /// Calls run one after another because each later call uses values set by an earlier one:
    /// _repo.Id for every request and _currentRef for the tree, README and contributors.
    /// </summary>
    private async Task LoadRepoAsync()
    {
        _repo = await GitRepoService.GetBySlugAsync(Slug, _currentUserId);

        // When the service returns no repository for this slug and user, the page sends the user
        // to the repository list.
        if (_repo == null)
        {
            Navigation.NavigateTo("/git");
            return;
        }

        _cloneUrl = _repo.CloneUrlHttp;
        // The view starts on the repository's default branch and replaces the "main" field
        // default.
        _currentRef = _repo.DefaultBranch;

        var branches = await GitRepoService.GetBranchesAsync(_repo.Id);
        // A null result becomes an empty list so the dropdown, branches tab and sidebar can call
        // Any and Count.
        _branches = branches ?? [];

        await LoadTreeAsync();
        await LoadCodeExtrasAsync();
        // The sidebar shows contributors on every tab, so they load with the repository.
        _contributors = await GitRepoService.GetContributorsAsync(_repo.Id, _currentRef);
    }

    /// <summary>
    /// _tree is not cleared first, so the previous listing stays on screen until this call returns
    /// and replaces it.
    /// </summary>
    private async Task LoadTreeAsync()
    {
        _tree = await GitRepoService.GetTreeAsync(_repo!.Id, _currentRef, _currentPath);
    }

    /// <summary>
    /// Fetches the README only at the root, then converts it to HTML after link targets have been
    /// checked.
    /// </summary>
    private async Task LoadCodeExtrasAsync()
    {
        if (string.IsNullOrEmpty(_currentPath))
        {
            _readme = await GitRepoService.GetReadmeAsync(_repo!.Id, _currentRef);
        }
        else
        {
            _readme = null;
        }

        // The markdown is converted once here when loaded, not on every render. Link targets with
        // a scheme other than http, https or mailto (a script URL, say) are emptied first, because
        // the HTML is inserted as live markup.
        var document = Markdig.Markdown.Parse(_readme ?? "", MarkdownPipeline);
        // In Markdig, images are also LinkInline nodes, so image sources are filtered here as well
        // as link targets.
        foreach (var link in document.Descendants<LinkInline>().Where(l => !IsSafeLinkTarget(l.Url)))
            link.Url = "";
        foreach (var link in document.Descendants<AutolinkInline>().Where(l => !IsSafeLinkTarget(l.Url)))
            link.Url = "";
        // When there is no README text the HTML is left as default, and RenderTreeView skips the
        // section anyway.
        _readmeHtml = !string.IsNullOrEmpty(_readme)
            ? (MarkupString)document.ToHtml(MarkdownPipeline)
            : default;
    }

    /// <summary>
    /// A link target is kept when it is relative (no ':' before its first '/', '?' or '#') or
    /// uses http, https or mailto.
    /// </summary>
    private static bool IsSafeLinkTarget(string? url)
    {
        var head = (url ?? "").Split('/', '?', '#')[0];
        return !head.Contains(':') || Regex.IsMatch(head, "^(https?|mailto):", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Only switches the panel. The tree, README and any open file stay as they were last loaded.
    /// </summary>
    private void SelectCodeTab()
    {
        _activeTab = "code";
    }

    private void SelectBranchesTab()
    {
        _activeTab = "branches";
    }

    /// <summary>
    /// The log is fetched only when _commits is null: the first time the tab opens and again after
    /// each branch change. The limit passed is 50. Contributors are fetched again for the same ref
    /// at that time.
    /// </summary>
    private async Task SelectCommitsTab()
    {
        _activeTab = "commits";
        if (_commits == null)
        {
            _commits = await GitRepoService.GetLogAsync(_repo!.Id, _currentRef, 50);
            _contributors = await GitRepoService.GetContributorsAsync(_repo!.Id, _currentRef);
        }
    }

    private async Task OnBranchChanged(ChangeEventArgs e)
    {
        // Falls back to the default branch if the event carries no value. The path resets to the
        // root because the old folder may not exist on the new branch.
        _currentRef = e.Value?.ToString() ?? _repo!.DefaultBranch;
        _currentPath = "";
        _commits = null;
        // An open file belongs to the old branch, so its view (and any edit) is closed.
        CloseFileView();

        await LoadTreeAsync();
        await LoadCodeExtrasAsync();
    }

    /// <summary>
    /// Sets the path before reloading, because LoadTreeAsync and LoadCodeExtrasAsync both read
    /// _currentPath.
    /// </summary>
    private async Task NavigateToPath(string path)
    {
        _currentPath = path;

        await LoadTreeAsync();
        await LoadCodeExtrasAsync();
    }

    private async Task OnEntryClick(GitTreeEntryDto entry)
    {
        // A "tree" entry is a folder, so its full path becomes the new current path. For example,
        // "lib" inside "src" becomes "src/lib".
        if (entry.Type == "tree")
        {
            await NavigateToPath(CurrentFilePath(entry.Name));
            return;
        }

        await OpenFileAsync(entry);
    }

    /// <summary>
    /// Uses the browser clipboard API through JS interop, with the clone URL loaded from the
    /// repository.
    /// </summary>
    private async Task CopyCloneUrl()
    {
        await JS.InvokeVoidAsync("navigator.clipboard.writeText", _cloneUrl);
    }

    private void GoToList()
    {
        Navigation.NavigateTo("/git");
    }

    /// <summary>
    /// Joins the current folder and a name. With _currentPath "src" and name "main.cs" it gives
    /// "src/main.cs"; at the root it gives "main.cs".
    /// </summary>
    private string CurrentFilePath(string name) => string.IsNullOrEmpty(_currentPath) ? name : _currentPath + "/" + name;

    /// <summary>
    /// Resets every view and edit field before any await so the previous file's content, binary
    /// flag or error never shows under the new name.
    /// </summary>
    private async Task OpenFileAsync(GitTreeEntryDto entry)
    {
        _viewingEntry = entry;
        _viewingContent = null;
        _viewingIsBinary = false;
        _viewingTooLarge = entry.Size > MaxViewableBytes;
        _editing = false;
        _saveError = null;

        // Too-large files are never fetched. The view shows the size message and offers Download.
        if (_viewingTooLarge)
        {
            return;
        }

        var file = await GitRepoService.GetFileContentAsync(_repo!.Id, _currentRef, CurrentFilePath(entry.Name));

        // A missing file becomes empty text so the view leaves its loading state.
        if (file == null)
        {
            _viewingContent = "";
            return;
        }

        _viewingIsBinary = file.Value.IsBinary;
        _viewingContent = file.Value.Content;
    }

    /// <summary>
    /// The binary and too-large flags are left as they are because OpenFileAsync resets them on the
    /// next open.
    /// </summary>
    private void CloseFileView()
    {
        _viewingEntry = null;
        _viewingContent = null;
        _editing = false;
    }

    private void StartEdit()
    {
        _editing = true;
        _editContent = _viewingContent ?? "";
        _commitMessage = "Update " + _viewingEntry!.Name;
        _saveError = null;
    }

    /// <summary>
    /// The edit buffer is not restored, but it is discarded in effect because StartEdit copies the
    /// content again.
    /// </summary>
    private void CancelEdit()
    {
        _editing = false;
        _saveError = null;
    }

    private async Task SaveFile()
    {
        if (_viewingEntry == null || _repo == null)
        {
            return;
        }

        _saving = true;
        _saveError = null;

        var path = CurrentFilePath(_viewingEntry.Name);
        var message = string.IsNullOrWhiteSpace(_commitMessage) ? "Update " + _viewingEntry.Name : _commitMessage;

        // Commits the buffer to the current branch at the file's full path as the current user.
        // The result only says whether it succeeded.
        var ok = await GitRepoService.CommitFileAsync(_repo.Id, _currentUserId, _currentRef, path, _editContent, message);

        // Reset before the result is checked so the button becomes usable again after a failure as
        // well as after success.
        _saving = false;

        if (!ok)
        {
            _saveError = "Failed to commit - you may not have write access to this repository.";
            return;
        }

        // On success the view shows the saved text without fetching again. The tree reloads so
        // listed sizes reflect the new commit.
        _viewingContent = _editContent;
        _editing = false;

        await LoadTreeAsync();
    }

    /// <summary>
    /// Both the ref and the path are escaped as single query values. For example, ref "feature/x"
    /// and path "src/a b.cs" become ref=feature%2Fx&amp;path=src%2Fa%20b.cs.
    /// </summary>
    private string RawFileUrl(string path) => $"/api/git/repos/{_repo!.Id}/raw?ref={Uri.EscapeDataString(_currentRef)}&path={Uri.EscapeDataString(path)}";

    /// <summary>
    /// A RenderModeAttribute whose Mode is interactive server. It is applied to this component as
    /// [InteractiveServerRenderMode].
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
