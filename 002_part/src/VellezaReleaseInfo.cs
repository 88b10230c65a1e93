/// <summary>
/// Release details; Sha256 verifies the downloaded package before installing.
/// </summary>
internal sealed class VellezaReleaseInfo {
    internal string Version;
    internal string Sha256;
}
