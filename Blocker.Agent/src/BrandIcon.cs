namespace Blocker.Agent;

/// <summary>
/// The app's own icon, embedded in the agent.
/// </summary>
internal static class BrandIcon
{
    private static System.Drawing.Bitmap? _icon;
    public static System.Drawing.Bitmap? Get()
    {
        // A failed load leaves the field null, so the next call tries again.
        if (_icon is not null) return _icon;
        try
        {
            using var s = typeof(BrandIcon).Assembly.GetManifestResourceStream("icon.png");
                if (s != null) _icon = new System.Drawing.Bitmap(s);
        }
        catch { }
        return _icon;
    }
}
