/*
 * Gives the helper's dialogs a shared look: a fixed palette, font and button factories, and a
 * branded header band. It also centres a form on the screen under the cursor and brings it
 * forward, and gives a folder's location relative to a root. ConfirmForm calls Header first and
 * ShowFront last, after its size is set.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class UiKit
{
    public static readonly Color Brand      = Color.FromArgb(11, 114, 195);
    public static readonly Color BrandSoft  = Color.FromArgb(238, 246, 253);
    public static readonly Color BrandLine  = Color.FromArgb(211, 230, 248);
    public static readonly Color Hover      = Color.FromArgb(244, 249, 254);
    public static readonly Color Ink        = Color.FromArgb(31, 41, 55);
    public static readonly Color InkSoft    = Color.FromArgb(91, 103, 120);
    public static readonly Color Footer     = Color.FromArgb(247, 248, 250);
    public static readonly Color Line       = Color.FromArgb(229, 231, 235);
    public static readonly Color TreeLine   = Color.FromArgb(209, 213, 219);
    public static readonly Color Warn       = Color.FromArgb(154, 103, 0);

    /// <summary>
    /// Each call creates a new Font, so every control gets its own instance.
    /// </summary>
    public static Font MakeFont(float size, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", size, style); }

    public static Image Mark(int px)
    {
        try
        {
            string ico = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ALVETOR.ico");
            // The icon is read at the requested size and converted to a bitmap; a missing file or
            // any load error gives null, and callers then lay out without the image.
            if (File.Exists(ico)) using (var icon = new Icon(ico, px, px)) return icon.ToBitmap();
        }
        catch { }
        return null;
    }

    public static void Header(Form f, string title, string subtitle)
    {
        var band = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Brand };
        var img = Mark(44);
        if (img != null)
            band.Controls.Add(new PictureBox { Image = img, SizeMode = PictureBoxSizeMode.StretchImage, Location = new Point(22, 20),
                Size = new Size(44, 44), BackColor = Color.Transparent });
        // With the 44-pixel mark at x 22, the text moves to x 80 to clear it; without the mark it
        // starts at 22.
        band.Controls.Add(new Label { Text = title, ForeColor = Color.White, AutoSize = true, BackColor = Color.Transparent,
            Font = MakeFont(13f), Location = new Point(img != null ? 80 : 22, 20) });
        // Width is capped at 340 with no height cap, so a long subtitle wraps onto more lines.
        band.Controls.Add(new Label { Text = subtitle, ForeColor = Color.FromArgb(220, 236, 250), AutoSize = true, BackColor = Color.Transparent,
            Font = MakeFont(9f), Location = new Point(img != null ? 82 : 24, 48), MaximumSize = new Size(340, 0) });
        f.Controls.Add(band);
    }

    public static Button Primary(string text, int x, int y) { return MakeButton(text, x, y, Brand, Color.White, FontStyle.Regular, true); }
    public static Button Secondary(string text, int x, int y) { return MakeButton(text, x, y, Color.White, Ink, FontStyle.Regular, false); }

    private static Button MakeButton(string text, int x, int y, Color back, Color fore, FontStyle style, bool flat)
    {
        // Visual-style back colour is turned off so the given BackColor shows; every button is 104
        // by 36 unless the caller resizes it.
        var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(104, 36), FlatStyle = FlatStyle.Flat,
            BackColor = back, ForeColor = fore, Font = MakeFont(9.75f, style), UseVisualStyleBackColor = false };
        // Primary buttons get no border, and secondary ones get a one-pixel TreeLine border so
        // their white face shows against the footer.
        b.FlatAppearance.BorderSize = flat ? 0 : 1;
        if (!flat) b.FlatAppearance.BorderColor = TreeLine;
        return b;
    }

    // Activation policy: a window brought forward from a background process has to be nudged into the foreground, or it sits behind the app that had focus.
    public static void ShowFront(Form f)
    {
        // Manual start position is needed, or the Location set below would be ignored. Example: on
        // a working area 1920 wide starting at 0, a form 460 wide gets Left 730.
        f.StartPosition = FormStartPosition.Manual;
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        f.Location = new Point(area.Left + (area.Width - f.Width) / 2, area.Top + (area.Height - f.Height) / 2);
        f.Shown += delegate {
            f.TopMost = true; f.Activate();
            // BeginInvoke runs after the pending messages, so TopMost is dropped once the window
            // is forward and it doesn't stay above other apps.
            f.BeginInvoke(new MethodInvoker(delegate { f.TopMost = false; }));
        };
    }

    public static string Relative(string root, string full)
    {
        // Null inputs, equal paths and paths outside the root all return empty, so an empty result
        // doesn't by itself mean the root. Example: root C:\Sync\ and full C:\Sync\Work\Docs give
        // Work\Docs.
        if (root == null || full == null) return "";
        string r = root.TrimEnd('\\'), f = full.TrimEnd('\\');
        if (f.Equals(r, StringComparison.OrdinalIgnoreCase)) return "";
        // Adding the separator before the match stops "C:\Sync2" from counting as inside "C:\Sync".
        if (f.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return f.Substring(r.Length + 1);
        return "";
    }
}
