/// <summary>
/// Holds one release's version, download URL, SHA-256 hash and release notes.
/// </summary>
internal sealed class ReleaseInfo {
    public string version { get; set; }
    public string downloadUrl { get; set; }
    public string sha256 { get; set; }
    public string releaseNotes { get; set; }
}
