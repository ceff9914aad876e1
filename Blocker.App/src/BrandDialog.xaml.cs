/*
 * Provides a themed message dialog used in place of MessageBox, built only through two static
 * entry points. Show opens it modally and returns true for the primary button. Snapshot renders it
 * off-screen to a PNG for UI self-tests. The private constructor fills in the texts, hides the
 * secondary button when none is given and shows the detail box only for non-blank detail. It also
 * picks an icon glyph and two theme brush keys from the dialog kind. The primary button yields
 * true, while the secondary button and Escape yield false.
 */
using System.Windows;

namespace Blocker.App;

/// <summary>Branded dialog replacing MessageBox.
/// PrimaryText/SecondaryText override the default OK/Cancel (e.g. Exit / Back).</summary>
public partial class BrandDialog : Window
{
    private BrandDialog(string title, string message, DialogKind kind, string primary, string? secondary, string? detail)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        PrimaryBtn.Content = primary;
        // Only null hides the button; an empty string still shows an empty one.
        if (secondary == null)
            SecondaryBtn.Visibility = Visibility.Collapsed;
        else
            SecondaryBtn.Content = secondary;
        if (!string.IsNullOrWhiteSpace(detail))
        {
            DetailText.Text = detail;
            DetailBox.Visibility = Visibility.Visible;
        }

        // The brush keys are looked up with FindResource, so they must exist in the active theme.
        // Lock and Question share the brand colours, and any unlisted kind falls back to the info
        // style.
        var (icon, tint, fg) = kind switch
        {
            DialogKind.Lock => ("🔒", "BrandTint", "Brand"),
            DialogKind.Question => ("🛡", "BrandTint", "Brand"),
            DialogKind.Success => ("✓", "OkBg", "Ok"),
            DialogKind.Error => ("⚠", "DangerBg", "Danger"),
            _ => ("ℹ", "InfoBg", "Info"),
        };
        IconText.Text = icon;
        IconText.Foreground = (System.Windows.Media.Brush)FindResource(fg);
        IconCircle.Background = (System.Windows.Media.Brush)FindResource(tint);

        // Presses in the top 40 pixels drag the borderless window, acting as a title bar.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed &&
                e.GetPosition(this).Y < 40) DragMove();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) DialogResult = false;
        };
    }

    private void Primary_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Secondary_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Headless render of a dialog to PNG (for UI self-tests).</summary>
    public static void Snapshot(string path, string title, string message,
        DialogKind kind, string? primary, string? secondary, string? detail)
    {
        var w = new BrandDialog(title, message, kind, primary!, secondary, detail)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -3000, Top = 0
        };
        w.Show();
        // The layout pass sets ActualWidth and ActualHeight, which size the bitmap.
        w.UpdateLayout();
        // At 96 DPI one device-independent unit maps to one bitmap pixel.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)w.ActualWidth, (int)w.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(w);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = System.IO.File.Create(path);
        enc.Save(fs);
        w.Close();
    }

    /// <summary>Shows a themed message dialog; returns true for the primary action.</summary>
    public static bool Show(Window? owner, string title, string message,
        DialogKind kind = DialogKind.Info, string? primary = null,
        string? secondary = null, string? detail = null)
    {
        // Without an explicit primary label, the button shows the localized "dlg.ok" text.
        var dlg = new BrandDialog(title, message, kind,
            primary ?? Localizer.Translate("dlg.ok"), secondary, detail);
        // The dialog is attached to an owner only when that owner is visible; otherwise it centres
        // on the screen.
        if (owner != null && owner.IsVisible) dlg.Owner = owner;
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog returns a nullable bool, so closing without a result counts as false.
        return dlg.ShowDialog() == true;
    }
}
