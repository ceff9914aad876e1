namespace Blocker.Agent;

/// <summary>
/// One cover on the screen: a borderless window above every other, which is never activated, has
/// no taskbar button and lets every click through to the picture's window. It paints CoverArt.
/// Used on the UI thread only.
/// </summary>
internal sealed class Overlay : Form
{
    /// <summary>Claimed by a cover in the current placing round (BlurGuard.Apply).</summary>
    public bool Taken;
    /// <summary>Looks in a row in which no cover needed this overlay.</summary>
    public int SafeFrames;

    public Overlay()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(30, 38, 54);
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            const int TopMost = 0x8, Transparent = 0x20, ToolWindow = 0x80, Layered = 0x80000, NoActivate = 0x8000000;
            var cp = base.CreateParams;
            // Top-most through the style rather than the TopMost property, which would activate
            // the window; layered and transparent together let clicks through.
            cp.ExStyle |= TopMost | Transparent | ToolWindow | Layered | NoActivate;
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A layered window is not drawn until its opacity is set: fully opaque.
        Native.SetLayeredWindowAttributes(Handle, 0, 255, 2);
        // The picture protection's own shots must see the picture under the cover, not the cover.
        Native.SetWindowDisplayAffinity(Handle, 0x11);
    }

    /// <summary>Puts the cover on the given screen rectangle and shows it.</summary>
    public void Place(Rectangle r)
    {
        if (Bounds != r) Bounds = r;
        if (!Visible) Show();
    }

    protected override void OnPaint(PaintEventArgs e) =>
        CoverArt.Paint(e.Graphics, ClientSize.Width, ClientSize.Height, 1f);
}
