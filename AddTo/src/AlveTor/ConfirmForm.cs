/*
 * Builds the confirmation dialog shown once a destination is picked. The header names the folder,
 * and the body shows the local path, a bordered card with the destination text and what syncing
 * will do, and a merge warning. Only the Keep in sync button returns OK; the Cancel button or
 * Escape returns Cancel. The layout is fixed in pixels against a 460 by 400 client area.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AlveTor
{
    // Second step: now that a destination is chosen, say plainly what will happen - and that the local folder stays where it is.
    internal sealed class ConfirmForm : Form
    {
        public ConfirmForm(string folderName, string localPath, string whereShown)
        {
            BackColor = Color.White; Font = UiKit.MakeFont(9.75f);
            Text = "Add to ALVETOR"; ClientSize = new Size(460, 400);
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;

            // The header band docked at the top is 84 high, which is why the content below it
            // starts at y 104.
            UiKit.Header(this, "Keep this folder in sync?", folderName);

            var stays = new Label { Text = "This folder stays where it is.", Location = new Point(24, 104), Size = new Size(412, 22),
                ForeColor = UiKit.Ink, Font = UiKit.MakeFont(10f, FontStyle.Bold) };
            Controls.Add(stays);
            var here = new Label { Text = localPath, Location = new Point(24, 126), Size = new Size(412, 20), ForeColor = UiKit.InkSoft,
                Font = UiKit.MakeFont(8.5f), AutoEllipsis = true };
            Controls.Add(here);

            var card = new Panel { Location = new Point(24, 158), Size = new Size(412, 150), BackColor = UiKit.BrandSoft };
            // The rectangle is drawn one pixel short on each side because DrawRectangle includes
            // its right and bottom edges, and at full size they would fall outside the panel.
            card.Paint += (s, e) => { using (var pen = new Pen(UiKit.BrandLine)) e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
            card.Controls.Add(new Label { Text = "It will appear in ALVETOR at:", Location = new Point(14, 12), Size = new Size(384, 18),
                ForeColor = UiKit.InkSoft, BackColor = UiKit.BrandSoft, Font = UiKit.MakeFont(8.5f) });
            card.Controls.Add(new Label { Text = whereShown, Location = new Point(14, 30), Size = new Size(384, 20), ForeColor = UiKit.Ink,
                BackColor = UiKit.BrandSoft, Font = UiKit.MakeFont(9.75f, FontStyle.Bold), AutoEllipsis = true });
            card.Controls.Add(new Label { Text =
                "From now on:\n" +
                "  •  Changes you make here are uploaded automatically.\n" +
                "  •  Changes made in ALVETOR appear here.\n" +
                "  •  Deleting a file here deletes it in ALVETOR too - and for\n" +
                "      anyone this folder is shared with.",
                Location = new Point(14, 58), Size = new Size(384, 84), ForeColor = UiKit.Ink, BackColor = UiKit.BrandSoft, Font = UiKit.MakeFont(9f) });
            Controls.Add(card);

            // The 64-high footer docked at the bottom of a 400-high client area starts at y 336,
            // so this label (316 plus 20) ends exactly where the footer begins.
            var merge = new Label { Text = "If that place in ALVETOR already has files, the two are merged.", Location = new Point(24, 316),
                Size = new Size(412, 20), ForeColor = UiKit.Warn, Font = UiKit.MakeFont(8.5f) };
            Controls.Add(merge);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = UiKit.Footer };
            footer.Paint += (s, e) => { using (var pen = new Pen(UiKit.Line)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
            // Widened to 120 so it ends at 332, leaving an 8-pixel gap before Cancel at 340, whose
            // default width of 104 ends 16 pixels from the right edge.
            var ok = UiKit.Primary("Keep in sync", 212, 14); ok.Width = 120;
            var cancel = UiKit.Secondary("Cancel", 340, 14);
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(ok); footer.Controls.Add(cancel);
            Controls.Add(footer);

            AcceptButton = ok; CancelButton = cancel;
            // Called last because it centres the form using its current size, so calling it before
            // ClientSize was set would centre the wrong size.
            UiKit.ShowFront(this);
        }
    }
}
