namespace Blocker.Agent;

/// <summary>What the picture protection's loop reads besides the settings.</summary>
internal static class ForceBlur
{
    /// <summary>Cuts the loop's wait between looks short; BlurGuard.Stop sets it too.</summary>
    public static readonly AutoResetEvent Signal = new(false);
    /// <summary>Cover the whole window in front, with or without a model.</summary>
    public static volatile bool Active;
    /// <summary>Cover nothing and take every cover away.</summary>
    public static volatile bool Trusted;
}
