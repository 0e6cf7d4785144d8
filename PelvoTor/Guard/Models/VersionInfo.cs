/*
 * Describes one application's release: stable and beta versions, each paired with a download path,
 * plus a force-update flag.
 */
namespace PelvoTor.Guard.Models;

/// <summary>Pojedynczy wpis informacji o wersji per Application.</summary>
public sealed class VersionInfo
{
    /// <summary>
    /// Each string property starts empty rather than null.
    /// </summary>
    public string Application { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string DlPath { get; set; } = string.Empty;
    public string VersionBeta { get; set; } = string.Empty;
    public string DlPathBeta { get; set; } = string.Empty;
    public bool ForceUpdate { get; set; }
}
