/*
 * Builds and runs the Master web app. It registers a SQLite data context, persisted
 * data-protection keys, cookie authentication, interactive Razor components, a SignalR hub for
 * nodes and the application services. Between Build and Run it creates the database, seeds an
 * admin account and loads custom game templates, all inside one short-lived scope so scoped
 * services can be resolved. Two minimal POST endpoints issue and clear the auth cookie. All other
 * routing goes to the node hub, the API endpoint group and the Razor component tree.
 */
using System.Security.Claims;
using GameCore.Master.Components;
using GameCore.Master.Data;
using GameCore.Master.Endpoints;
using GameCore.Master.Hubs;
using GameCore.Master.Services;
using GameCore.Shared.DTOs;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
// Serve framework assets (_framework/blazor.web.js) from the build output in every environment, not only Development.
builder.WebHost.UseStaticWebAssets();

// The factory also registers AppDbContext as a scoped service (NodeHealthService resolves it).
var connectionString = builder.Configuration.GetConnectionString("Default") ?? "Data Source=gamecore.db";
builder.Services.AddDbContextFactory<AppDbContext>(options => options.UseSqlite(connectionString));

// Keys live beside the database, so protected secrets (bucket keys) survive restarts.
var dbFolder = Path.GetDirectoryName(Path.GetFullPath(new SqliteConnectionStringBuilder(connectionString).DataSource))!;
// A fixed application name keeps protected values readable even if the app runs from another
// folder, since the default isolation depends on the content root path.
builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dbFolder, "dataprotection-keys")))
    .SetApplicationName("GameCore.Master");

// Cookies are the default scheme. A request to a protected page with no valid cookie is sent to
// /login, and a signed-in user who lacks the needed role is sent to /403.
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/login";
        options.AccessDeniedPath = "/403";
    });
builder.Services.AddAuthorization();
// Lets Razor components receive the signed-in user's authentication state as a cascading
// parameter.
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddHttpContextAccessor();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
// Full bucket/Git syncs and metrics from nodes exceed SignalR's 32 KB default.
builder.Services.AddSignalR().AddHubOptions<NodeHub>(options => options.MaximumReceiveMessageSize = 16 * 1024 * 1024);

builder.Services.AddHttpClient();
builder.Services.AddHttpClient<DiscordWebhookService>();
builder.Services.AddSingleton<LogCacheService>();
builder.Services.AddSingleton<DownloadTrackerService>();
builder.Services.AddSingleton<DiscordLinkService>();
builder.Services.AddSingleton<GameTemplateService>();
builder.Services.AddSingleton<CredentialProtectionService>();
builder.Services.AddScoped<ActivityLogService>();
builder.Services.AddScoped<SettingsService>();
builder.Services.AddScoped<AuthService>();
builder.Services.AddScoped<NodeService>();
builder.Services.AddScoped<ServerService>();
builder.Services.AddScoped<BucketService>();
builder.Services.AddScoped<BucketBrowseService>();
builder.Services.AddScoped<BucketAccessKeyService>();
builder.Services.AddScoped<GitRepoService>();
builder.Services.AddScoped<GitAccessTokenService>();
builder.Services.AddScoped<UpdateService>();

// One singleton instance serves as the hosted service too, because the factory below resolves that
// same registration. Pages that inject LicensingService therefore see the state its background
// loop keeps.
builder.Services.AddSingleton<LicensingService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<LicensingService>());
builder.Services.AddHostedService<NodeHealthService>();
builder.Services.AddHostedService<SchedulerService>();

var app = builder.Build();

// Startup work uses its own scope because the data context and most services are scoped; the scope
// is disposed before the app starts serving.
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated creates the schema only when the database does not exist yet; an existing
    // database is left as it is.
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
    await scope.ServiceProvider.GetRequiredService<AuthService>().SeedAdminAsync();
    // The catalog is filled before Run, so the first request already sees the custom games stored
    // by GameTemplateService.
    GameCatalog.LoadCustomGames(await scope.ServiceProvider.GetRequiredService<GameTemplateService>().GetRawJsonAsync());
}

// Error status codes that have no body are re-run through the /404 route in a fresh scope, so that
// page can use scoped services.
app.UseStatusCodePagesWithReExecute("/404", createScopeForStatusCodePages: true);
// Authentication must come before authorization so the cookie principal exists when access rules
// are checked; antiforgery follows both.
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

app.MapStaticAssets();

// The static sign-in form (/login page) posts here; ordered before the page's own route.
app.MapPost("/login", async ([FromForm] string username, [FromForm] string password, [FromForm] string? returnUrl,
    HttpContext http, AuthService auth, ActivityLogService activityLog) =>
{
    // Failed sign-in goes back to the form with error=1 and keeps the escaped return URL, so a
    // second attempt still lands where the user was heading.
    var user = await auth.ValidateCredentialsAsync(username, password);
    if (user == null) return Results.Redirect("/login?error=1&ReturnUrl=" + Uri.EscapeDataString(returnUrl ?? "/"));

    // These claims are what the cookie carries: the user id, name and a single role, read later by
    // role-based authorization.
    var claims = new[]
    {
        new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
        new Claim(ClaimTypes.Name, user.Username),
        new Claim(ClaimTypes.Role, user.Role)
    };
    await http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,
        new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
    await activityLog.LogAsync("User Login", "User", user.Id, user.Username, userId: user.Id);
    // Only local paths are followed. An empty value, one not starting with '/', or a
    // protocol-relative value such as "//example.org/x" becomes "/". For example, "/servers" is
    // kept.
    return Results.LocalRedirect(string.IsNullOrEmpty(returnUrl) || !returnUrl.StartsWith('/') || returnUrl.StartsWith("//") ? "/" : returnUrl);
}).WithOrder(-1);

// Sign-out is POST only, so following a plain link cannot clear the cookie.
app.MapPost("/logout", async (HttpContext http) =>
{
    await http.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    return Results.Redirect("/login");
});

app.MapHub<NodeHub>("/hubs/node");
app.MapApiEndpoints();
// Razor components are mapped last, with the interactive server render mode enabled for them.
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();
