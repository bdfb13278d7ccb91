namespace Activation;

internal sealed record ReleaseInfo(Version Version, string DownloadPath, string Sha256, long Size, string ManifestJson);
