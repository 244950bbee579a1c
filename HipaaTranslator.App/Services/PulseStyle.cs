namespace HipaaTranslator.App.Services;

/// <summary>Visual pulse style.</summary>
public enum PulseStyle
{
    /// <summary>No pulse animation.</summary>
    Off = 0,

    /// <summary>Subtle pulse.</summary>
    Subtle = 1,

    /// <summary>Strong pulse.</summary>
    Strong = 2,
}
