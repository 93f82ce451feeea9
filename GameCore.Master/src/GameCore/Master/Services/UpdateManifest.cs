namespace GameCore.Master.Services;

/// <summary>
/// manifest.json of the update server (UpdateSettings:ManifestUrl). Artifact URLs may be absolute
/// or relative to the manifest.
/// </summary>
public class UpdateManifest
{
    public string LatestVersion { get; set; } = string.Empty;
    public DateTime ReleaseDate { get; set; }
    public string ReleaseNotes { get; set; } = string.Empty;
    public string? MasterArtifactUrl { get; set; }
    public string? NodeArtifactUrl { get; set; }
}
