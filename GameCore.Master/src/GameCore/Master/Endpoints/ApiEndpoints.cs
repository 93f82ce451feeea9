using System.Security.Claims;
using GameCore.Master.Data;
using GameCore.Master.Services;
using GameCore.Shared.Enums;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace GameCore.Master.Endpoints;

/// <summary>The body the Discord bot posts for "/link TOKEN".</summary>
public record DiscordLinkRequest(string Token, ulong DiscordId);

/// <summary>
/// The Master's HTTP API: the two downloads the pages link to, the admin API that the request
/// records carry, and the Discord bot's link redemption. JSON bodies, so antiforgery does not apply;
/// API errors carry a body so the /404 status page does not replace them.
/// </summary>
public static class ApiEndpoints
{
    public static void MapApiEndpoints(this WebApplication app)
    {
        // Downloads for the signed-in user (GitRepoDetail.RawFileUrl, BucketDetail.DownloadUrl).
        app.MapGet("/api/git/repos/{id:guid}/raw", async (Guid id, [FromQuery(Name = "ref")] string gitRef, string path, GitRepoService git) =>
        {
            var file = await git.DownloadFileAsync(id, gitRef, path);
            return file == null ? Results.NotFound() : Results.Stream(file.Value.Content, file.Value.MimeType, Path.GetFileName(path));
        }).RequireAuthorization();

        app.MapGet("/api/buckets/{id:guid}/objects/download", async (Guid id, string key, ClaimsPrincipal user, BucketBrowseService browse) =>
        {
            var userId = Guid.Parse(user.FindFirstValue(ClaimTypes.NameIdentifier)!);
            var file = await browse.DownloadObjectAsync(id, key, userId);
            return file == null ? Results.NotFound() : Results.Stream(file.Value.Stream, file.Value.ContentType, key.Split('/').Last());
        }).RequireAuthorization();

        // Admin API; created secrets are returned only here, once.
        var admin = app.MapGroup("/api").RequireAuthorization(policy => policy.RequireRole("Admin"));

        admin.MapPost("/buckets", async (CreateBucketRequest request, ClaimsPrincipal user, BucketService buckets) =>
        {
            var bucket = await buckets.CreateAsync(request.NodeId, request.Name, request.Slug, request.IsPublic, request.QuotaBytes);
            if (bucket == null) return Results.BadRequest(new { error = "Invalid or taken slug." });
            // As on the Storage page, the creator gets Admin access to the new bucket.
            await buckets.AssignUserAsync(bucket.Id, Guid.Parse(user.FindFirstValue(ClaimTypes.NameIdentifier)!), AccessLevel.Admin);
            return Results.Created($"/api/buckets/{bucket.Id}", await buckets.GetByIdAsync(bucket.Id));
        });

        admin.MapPut("/buckets/{id:guid}", async (Guid id, UpdateBucketRequest request, BucketService buckets) =>
            await buckets.UpdateAsync(id, request.Name, request.IsPublic, request.QuotaBytes)
                ? Results.Ok(await buckets.GetByIdAsync(id))
                : Results.NotFound(new { error = "Bucket not found." }));

        admin.MapPost("/buckets/keys", async (CreateKeyRequest request, BucketAccessKeyService keys) =>
        {
            var created = await keys.CreateKeyAsync(request.UserId, request.Label);
            if (created == null) return Results.NotFound(new { error = "User not found." });
            var (key, secret) = created.Value;
            return Results.Ok(new { key.Id, key.AccessKeyId, SecretAccessKey = secret, key.Label, key.CreatedAt });
        });

        admin.MapPost("/git/tokens", async (CreateTokenRequest request, GitAccessTokenService tokens) =>
        {
            var created = await tokens.CreateTokenAsync(request.UserId, request.Name, request.ExpiresAt);
            if (created == null) return Results.BadRequest(new { error = "Token not created." });
            var (token, raw) = created.Value;
            return Results.Ok(new { token.Id, token.Name, Token = raw, token.CreatedAt, token.ExpiresAt });
        });

        // The Discord bot redeems a Settings link token; the single-use token is the credential.
        app.MapPost("/api/discord/link", async (DiscordLinkRequest request, DiscordLinkService links, IDbContextFactory<AppDbContext> dbFactory) =>
        {
            var userId = links.RedeemLinkToken(request.Token);
            if (userId == null) return Results.BadRequest(new { error = "Invalid or expired token." });
            await using var db = await dbFactory.CreateDbContextAsync();
            var user = await db.Users.FindAsync(userId.Value);
            if (user == null) return Results.NotFound(new { error = "User not found." });
            user.DiscordId = request.DiscordId;
            await db.SaveChangesAsync();
            return Results.Ok(new { user.Username });
        }).AllowAnonymous();
    }
}
