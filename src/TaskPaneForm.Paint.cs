using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        /// <summary>
        /// The header font is static, so every form instance shares one font object.
        /// </summary>
        private static readonly Font HeaderFont = new Font("Tahoma", 8.25f, FontStyle.Bold, GraphicsUnit.Point);

        /// <summary>
        /// sourceRect picks a region of a sprite image. The destination has the same size, so the
        /// icon is never scaled, and the scroll offset is applied to it.
        /// </summary>
        private void DrawIcon(Graphics graphics, Image image, Rectangle sourceRect, Point location)
        {
            DrawImageWithOpacity(graphics, image, ScrollAdjustedTextBounds(new Rectangle(location, sourceRect.Size)), sourceRect);
        }

        private void DrawTaskIcon(Graphics graphics, Image image, Point location)
        {
            DrawIcon(graphics, image, new Rectangle(Point.Empty, image.Size), location);
        }

        private void OnPanePaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // A LinearGradientBrush cannot be built from a rectangle with zero width or height, so
            // painting stops for a minimised or empty client area.
            if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0) return;
            using (LinearGradientBrush background = new LinearGradientBrush(ClientRectangle, Color.FromArgb(123, 162, 231), Color.FromArgb(99, 117, 214), LinearGradientMode.Vertical))
                g.FillRectangle(background, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (int section in DisplaySectionOrder)
            {
                if (!SectionVisible(section)) continue;
                int top = SectionTop(section);
                int height = HeightFor(section);
                DrawSectionFrame(g, section, ScrollAdjustedTextBounds(new Rectangle(GroupLeft, top, GroupWidth, height)));
                // A body is drawn only when the section is taller than its header. A collapsed
                // section shows just the header bar.
                if (height > HeaderHeight) DrawSectionBody(g, section, top, height);
            }
        }

        private void DrawSectionFrame(Graphics g, int section, Rectangle bounds)
        {
            Rectangle header = new Rectangle(bounds.X, bounds.Y, bounds.Width, HeaderHeight);
            using (GraphicsPath path = new GraphicsPath())
            {
                // The arcs use an 8-pixel square, which gives rounded top corners with a 4-pixel
                // radius. The right arc starts at Right - 9 so it ends on the last pixel column,
                // Right - 1.
                path.AddArc(header.X, header.Y, 8, 8, 180, 90);
                path.AddArc(header.Right - 9, header.Y, 8, 8, 270, 90);
                path.AddLine(header.Right - 1, header.Bottom, header.X, header.Bottom);
                path.CloseFigure();
                using (LinearGradientBrush brush = new LinearGradientBrush(header, Color.White, Color.FromArgb(199, 211, 247), LinearGradientMode.Horizontal))
                    g.FillPath(brush, path);
            }
            if (bounds.Height > HeaderHeight)
            {
                // DrawRectangle covers Width + 1 by Height + 1 pixels, so one pixel is taken off
                // each size to keep the white border inside bounds.
                Rectangle body = new Rectangle(bounds.X, header.Bottom, bounds.Width - 1, bounds.Height - HeaderHeight - 1);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(214, 223, 247))) g.FillRectangle(brush, body);
                g.DrawRectangle(Pens.White, body);
            }
            bool hot = hotAction == 100 + section;
            TextRenderer.DrawText(g, SectionTitle(section), HeaderFont, new Rectangle(header.X + 12, header.Y + 6, header.Width - 40, 16),
                hot ? Color.FromArgb(66, 142, 255) : Color.FromArgb(33, 93, 198), TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            // The chevron: a round button whose two arrows point up when the group is open.
            Rectangle button = new Rectangle(header.Right - 25, header.Y + 3, 18, 18);
            using (Pen ring = new Pen(Color.FromArgb(182, 193, 232))) g.DrawEllipse(ring, button);
            using (Pen arrow = new Pen(hot ? Color.FromArgb(66, 142, 255) : Color.FromArgb(33, 93, 198), 1.6f))
            {
                int direction = expanded[section] ? -1 : 1;
                for (int i = 0; i < 2; i++)
                {
                    // The two arrows sit 4 pixels apart. With header.Y = 0 and the section
                    // expanded (direction -1), button.Y = 3 and the middles are 11 and 15. The
                    // centre point lies 2 pixels above the ends, so both arrows point up.
                    int middle = button.Y + 9 + (i * 4 - 2) - direction;
                    g.DrawLines(arrow, new[] { new Point(button.X + 5, middle - 2 * direction), new Point(button.X + 9, middle + 2 * direction), new Point(button.X + 13, middle - 2 * direction) });
                }
            }
        }

        private void DrawSectionBody(Graphics g, int section, int top, int height)
        {
            int left = GroupLeft;
            // Link action codes are 300+ for system tasks, 200+ for the current item, 0 to 2 for
            // folder tasks, 600+ for Other Places, 400+ for pictures and 500+ for music. None of
            // these may overlap the header codes 100 to 104.
            if (section == 0 && ShowingMyComputer) DrawLinkRows(g, top, height, SystemTaskLabels(), 300, null);
            else if (section == 0 && !string.IsNullOrEmpty(selectedPath)) DrawLinkRows(g, top, height, CurrentTaskLabels(), 200, publishRowHeight);
            else if (section == 0)
            {
                string[] tasks = FolderTaskLabels();
                // There are only three fixed row positions, so FolderTaskLabels must return at
                // most three labels. The row at 56 gets 30 pixels of height, which allows a label
                // to wrap to two lines.
                int[] rowTops = { 34, 56, 87 };
                for (int i = 0; i < tasks.Length; i++)
                {
                    // When the section's height is too small for a row, that row and every row
                    // after it are skipped.
                    if (rowTops[i] + 18 > height) break;
                    DrawIcon(g, sourcePanels[0], new Rectangle(8, rowTops[i], 17, 18), new Point(left + 10, top + rowTops[i]));
                    DrawLink(g, tasks[i], new Rectangle(left + 36, top + rowTops[i] + 3, GroupWidth - 44, rowTops[i] == 56 ? 30 : 20), i);
                }
            }
            else if (section == 1)
            {
                OtherPlaceEntry[] places = CurrentOtherPlaces();
                for (int i = 0; i < places.Length; i++)
                {
                    // Rows are 21 pixels apart and start at 37, so they sit at 37, 58, 79 and so
                    // on.
                    int rowTop = 37 + i * 21;
                    if (rowTop + 18 > height) break;
                    DrawOtherPlaceIcon(g, places[i].Target, new Point(left + 10, top + rowTop));
                    DrawLink(g, places[i].Label, new Rectangle(left + 36, top + rowTop + 3, GroupWidth - 44, 18), 600 + i);
                }
            }
            else if (section == 2)
            {
                // Below an opacity of 0.18 the details text is not drawn at all.
                if (drawingContentOpacity < .18f) return;
                int lineTop = 34;
                for (int i = 0; i < detailsLines.Length; i++)
                {
                    Size size = DetailsLineSize(i);
                    if (lineTop + size.Height > height) break;
                    TextRenderer.DrawText(g, detailsLines[i], i == 0 ? DetailsNameFont : LinkMeasureFont,
                        ScrollAdjustedTextBounds(new Rectangle(left + 12, top + lineTop, GroupWidth - 24, size.Height)), Color.Black,
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    // The name line is followed by a 6-pixel gap and each other line by 2. For a
                    // 16-pixel name line, the next line starts at 34 + 16 + 6 = 56.
                    lineTop += size.Height + (i == 0 ? 6 : 2);
                }
            }
            else if (section == 3) DrawLinkRows(g, top, height, PictureTaskLabels(), 400, null);
            else DrawLinkRows(g, top, height, MusicTaskLabels(), 500, null);
        }

        /// <summary>
        /// Rows stack by their own height from LinkRowHeight, and each link box is 4 pixels shorter
        /// than its row. Every row uses the icon at (8, 34) in the sprite panel.
        /// </summary>
        private void DrawLinkRows(Graphics g, int top, int height, string[] labels, int firstAction, float? publishRow)
        {
            int rowTop = 34;
            for (int i = 0; i < labels.Length; i++)
            {
                int rowHeight = LinkRowHeight(labels, i, publishRow);
                // A row is drawn once its first 18 pixels fit, whatever its full height.
                if (rowTop + 18 > height) break;
                DrawIcon(g, sourcePanels[0], new Rectangle(8, 34, 17, 18), new Point(GroupLeft + 10, top + rowTop));
                DrawLink(g, labels[i], new Rectangle(GroupLeft + 36, top + rowTop + 3, GroupWidth - 44, rowHeight - 4), firstAction + i);
                rowTop += rowHeight;
            }
        }
    }
}
