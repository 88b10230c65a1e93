/// <summary>
/// Release details; Sha256 verifies the downloaded package before installing.
/// </summary>
internal sealed class VellezaVerifiedRelease {
    internal string Version;
    internal string Sha256;
    /// <summary>The archive's size in bytes.</summary>
    internal long Bytes;
    internal string ArchiveName;
}
