using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AlveTor
{
    internal static class Ui
    {
        /// <summary>
        /// Palette shared by every dialog; Brand fills the header strip and the primary button, so
        /// changing it recolours both.
        /// </summary>
        public static readonly Color Brand = Color.FromArgb(11, 114, 195);
        public static readonly Color BrandSoft = Color.FromArgb(238, 246, 253);
        public static readonly Color BrandLine = Color.FromArgb(211, 230, 248);
        public static readonly Color Hover = Color.FromArgb(244, 249, 254);
        public static readonly Color Ink = Color.FromArgb(31, 41, 55);
        public static readonly Color InkSoft = Color.FromArgb(91, 103, 120);
        public static readonly Color Footer = Color.FromArgb(247, 248, 250);
        public static readonly Color Line = Color.FromArgb(229, 231, 235);
        public static readonly Color TreeLine = Color.FromArgb(209, 213, 219);
        public static readonly Color Warn = Color.FromArgb(154, 103, 0);

        public static Font F(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Segoe UI", size, style, GraphicsUnit.Point);
        }

        // The app icon if it is there to be found; otherwise nothing, and the header keeps its two lines.
        public static Image Mark(int px)
        {
            // Any failure reading the icon, such as a missing or unreadable file, only drops the
            // mark; the dialog still opens.
            try
            {
                string dir = Path.GetDirectoryName(Application.ExecutablePath);
                string path = Path.Combine(dir, "ALVETOR.ico");
                if (File.Exists(path)) using (var icon = new Icon(path, px, px)) return icon.ToBitmap();
            }
            catch { }
            return null;
        }

        public static void Header(Form f, string title, string subtitle)
        {
            // Added last to the form's controls, so docking places it above the body panels
            // positioned at y 108 and below.
            Panel strip = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Brand };
            Image mark = Mark(44);
            if (mark != null)
            {
                strip.Controls.Add(new PictureBox
                {
                    Image = mark, SizeMode = PictureBoxSizeMode.StretchImage,
                    Location = new Point(22, 20), Size = new Size(44, 44), BackColor = Color.Transparent
                });
            }
            strip.Controls.Add(new Label
            {
                Text = title, ForeColor = Color.White, AutoSize = true,
                BackColor = Color.Transparent, Font = F(13f, FontStyle.Regular),
                Location = new Point(mark != null ? 80 : 22, 20)
            });
            strip.Controls.Add(new Label
            {
                Text = subtitle, ForeColor = Color.FromArgb(220, 236, 250), AutoSize = true,
                BackColor = Color.Transparent, Font = F(9f, FontStyle.Regular),
                Location = new Point(mark != null ? 82 : 24, 48),
                MaximumSize = new Size(340, 0)
            });
            f.Controls.Add(strip);
        }

        public static Button Primary(string text, int x, int y)
        {
            Button b = new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(104, 36),
                FlatStyle = FlatStyle.Flat, BackColor = Brand, ForeColor = Color.White,
                Font = F(9.75f, FontStyle.Regular), UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        public static Button Secondary(string text, int x, int y)
        {
            Button b = new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(104, 36),
                FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Ink,
                Font = F(9.75f, FontStyle.Regular), UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = TreeLine;
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        /// <summary>
        /// A dialog opens in the middle of the screen the cursor is on; not in the top left corner, and not where the previous one was.
        /// </summary>
        public static void ShowFront(Form f)
        {
            // Manual is required, or the Location set below is ignored.
            f.StartPosition = FormStartPosition.Manual;
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Centred on the working area, so the taskbar is left out; a 460 wide form on a 1920
            // wide area starts at x 730.
            f.Location = new Point(area.Left + (area.Width - f.Width) / 2,
                                   area.Top + (area.Height - f.Height) / 2);

            // A dialog opened by a program another program started is forbidden to take the foreground; the title
            // bar flashes instead and the person is left wondering. For one shown just once, lifting TopMost for
            // an instant after it has appeared is the way to get the foreground across.
            f.Shown += delegate
            {
                f.TopMost = true;
                f.Activate();
                // Queued to run after Shown returns, so the form is already in front when TopMost
                // is lifted and does not stay above other windows.
                f.BeginInvoke(new MethodInvoker(delegate { f.TopMost = false; }));
            };
        }

        /// <summary>
        /// The text a person sees, under the name ALVETOR: everything below the given root, joined with backslashes.
        /// </summary>
        public static string Relative(string root, string full)
        {
            // Null on either side gives the same answer as the root itself, the top level.
            if (root == null || full == null) return "";
            string r = root.TrimEnd('\\'), f = full.TrimEnd('\\');
            if (f.Equals(r, StringComparison.OrdinalIgnoreCase)) return "";
            // The separator in the test keeps "C:\Sync2\a" from counting as under "C:\Sync"; for
            // root "C:\Sync" and "C:\Sync\a\b" the answer is "a\b".
            if (f.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return f.Substring(r.Length + 1);
            // A path outside the root is shown as the top level too.
            return "";
        }
    }
}
