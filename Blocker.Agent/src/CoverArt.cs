using System.Drawing.Imaging;

namespace Blocker.Agent;

/// <summary>The panel that covers a picture: a calm dark colour, the app's icon when there is
/// one, and two lines saying what happened.</summary>
internal static class CoverArt
{
    /// <summary>Nirmala UI holds both the Latin and the Bangla letters the messages use.</summary>
    private const string FontName = "Nirmala UI";

    /// <summary>Paints the panel over (0, 0, width, height); alpha (0..1) is how opaque it is.</summary>
    public static void Paint(Graphics g, int width, int height, float alpha)
    {
        if (width <= 0 || height <= 0) return;
        int a = (int)Math.Clamp(alpha * 255, 0, 255);
        using (var bg = new SolidBrush(Color.FromArgb(a, 30, 38, 54)))
            g.FillRectangle(bg, 0, 0, width, height);
        // A small cover is the colour alone; the text needs room.
        if (width < 120 || height < 60) return;

        // Sizes follow the cover, in pixels, so the text fits whatever the screen's scale.
        float size = Math.Clamp(Math.Min(width, height) / 14f, 11f, 24f);
        using var title = new Font(FontName, size, FontStyle.Bold, GraphicsUnit.Pixel);
        using var kind = new Font(FontName, size * 0.8f, GraphicsUnit.Pixel);
        using var fmt = new StringFormat { Alignment = StringAlignment.Center };
        float textWidth = width - 16;
        float titleH = g.MeasureString(Msg.Blurred, title, (int)textWidth, fmt).Height;
        float kindH = g.MeasureString(Msg.BlurredKind, kind, (int)textWidth, fmt).Height;
        var icon = BrandIcon.Get();
        int side = (int)Math.Min(64, size * 2.5f);
        float total = titleH + 4 + kindH;
        // The icon goes above the text only where all of it fits.
        bool withIcon = icon is not null && total + side + 10 <= height;
        if (withIcon) total += side + 10;
        float y = Math.Max(0, (height - total) / 2);

        if (withIcon)
        {
            using var fade = new ImageAttributes();
            fade.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Clamp(alpha, 0f, 1f) });
            g.DrawImage(icon!, new Rectangle((width - side) / 2, (int)y, side, side), 0, 0, icon!.Width, icon.Height, GraphicsUnit.Pixel, fade);
            y += side + 10;
        }
        using var titleBrush = new SolidBrush(Color.FromArgb(a, 240, 244, 250));
        using var kindBrush = new SolidBrush(Color.FromArgb(a, 170, 182, 200));
        g.DrawString(Msg.Blurred, title, titleBrush, new RectangleF(8, y, textWidth, titleH), fmt);
        g.DrawString(Msg.BlurredKind, kind, kindBrush, new RectangleF(8, y + titleH + 4, textWidth, kindH), fmt);
    }
}
