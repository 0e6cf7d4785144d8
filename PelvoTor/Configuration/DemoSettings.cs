using System.Text.Json;

namespace PelvoTor.Configuration;

/// <summary>
/// Demo-mode settings, bound from the "DemoMode" configuration section.
/// </summary>
public class DemoSettings
{
    /// <summary>
    /// Must match the configuration section these settings bind from; a renamed section leaves
    /// every flag at its default.
    /// </summary>
    public const string SectionName = "DemoMode";

    /// <summary>Master toggle.</summary>
    public bool Enabled { get; set; } = false;

    public bool PackerWorkloadDemo { get; set; }

    /// <summary>
    /// Unlike the other flags, this defaults to true and stays on unless configuration sets it
    /// false.
    /// </summary>
    public bool BackfillRecentGap { get; set; } = true;
}
