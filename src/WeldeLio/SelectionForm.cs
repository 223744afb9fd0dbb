/*
 * Shows a borderless topmost overlay of a screenshot so the user can pick a rectangle. Region,
 * Full and Scroll modes drag a box, Fixed mode places a box of set size at the cursor, and Window
 * and Control modes snap to listed bounds under the cursor. The mouse handlers keep Selection in
 * client coordinates and OnPaint dims everything outside it. A confirming click or release closes
 * the form with OK, while Esc or a right click cancels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WeldeLio
{
    internal sealed class SelectionForm : Form
    {
        private readonly Bitmap screen;
        private readonly Rectangle desktop;
        private readonly CaptureMode mode;
        private readonly Size fixedSize;
        private readonly Color accent;
        /// <summary>
        /// Windows are checked in list order and the first one containing the cursor wins, so the
        /// order decides between overlapping windows.
        /// </summary>
        private readonly System.Collections.Generic.List<WindowRegion> windows;
        private Point anchor;
        private bool dragging;
        /// <summary>
        /// Kept in client coordinates, which index the screenshot directly because it is drawn
        /// unscaled at 0,0.
        /// </summary>
        public Rectangle Selection { get; private set; }

        /// <summary>
        /// Orders the corners so a drag in any direction gives a non-negative size, for example
        /// (50,80) and (10,20) give X 10, Y 20, 40×60.
        /// </summary>
        public static Rectangle Normalize(Point a, Point b)
        {
            return Rectangle.FromLTRB(
                Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        public SelectionForm(Bitmap image, Rectangle bounds, CaptureMode captureMode,
                             Size size, Color color,
                             System.Collections.Generic.List<WindowRegion> regions)
        {
            screen = image;
            desktop = bounds;
            mode = captureMode;
            fixedSize = size;
            accent = color;
            windows = regions;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            KeyPreview = true;
            KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            };
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            Activate();
            // Runs the move logic once at the current cursor position so the highlight and hint
            // appear before the mouse moves.
            OnMouseMove(new MouseEventArgs(MouseButtons.None, 0,
                PointToClient(Cursor.Position).X, PointToClient(Cursor.Position).Y, 0));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; Close(); return; }
            if (e.Button != MouseButtons.Left) return;
            if (mode == CaptureMode.Window || mode == CaptureMode.Control || mode == CaptureMode.Fixed)
            {
                OnMouseMove(e);
                // A click only confirms when the hovered target is larger than 1×1, so clicking
                // empty space leaves the form open.
                if (Selection.Width > 1 && Selection.Height > 1)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                return;
            }
            anchor = e.Location;
            dragging = true;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (mode == CaptureMode.Fixed)
            {
                // Clamps the box inside the form: width 1920, box width 800 and cursor x 1500 give
                // x 1120, and a box larger than the form starts at 0.
                Selection = new Rectangle(
                    Math.Max(0, Math.Min(Width - fixedSize.Width, e.X)),
                    Math.Max(0, Math.Min(Height - fixedSize.Height, e.Y)),
                    fixedSize.Width, fixedSize.Height);
            }
            else if (mode == CaptureMode.Window || mode == CaptureMode.Control)
            {
                Selection = Rectangle.Empty;
                var p = PointToScreen(e.Location);
                foreach (var item in windows)
                {
                    if (!item.Bounds.Contains(p)) continue;
                    var bounds = item.Bounds;
                    if (mode == CaptureMode.Control)
                    {
                        foreach (var child in item.Children)
                        {
                            // Takes the containing child with the smallest area, and keeps the
                            // window itself when no child is strictly smaller.
                            if (child.Contains(p) && (long)child.Width * child.Height < (long)bounds.Width * bounds.Height)
                                bounds = child;
                        }
                    }
                    // Clips to the overlay and converts screen coordinates to client coordinates
                    // by subtracting the desktop origin.
                    bounds = Rectangle.Intersect(bounds, desktop);
                    bounds.Offset(-desktop.X, -desktop.Y);
                    Selection = bounds;
                    break;
                }
            }
            else if (dragging)
            {
                Selection = Normalize(anchor, new Point(
                    Math.Max(0, Math.Min(ClientSize.Width, e.X)),
                    Math.Max(0, Math.Min(ClientSize.Height, e.Y))));
            }
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!dragging || e.Button != MouseButtons.Left) return;
            OnMouseMove(e);
            dragging = false;
            Capture = false;
            // A release on a box narrower or shorter than 2 pixels ends the drag but keeps the
            // form open.
            if (Selection.Width < 2 || Selection.Height < 2) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImageUnscaled(screen, 0, 0);
            using (var shade = new SolidBrush(Color.FromArgb(115, 0, 0, 0)))
                e.Graphics.FillRectangle(shade, ClientRectangle);
            if (Selection.Width > 0 && Selection.Height > 0)
            {
                // Redraws the selected area from the same source rectangle, so it shows undimmed
                // above the 115-alpha black shade.
                e.Graphics.DrawImage(screen, Selection, Selection, GraphicsUnit.Pixel);
                using (var pen = new Pen(accent, 3))
                    e.Graphics.DrawRectangle(pen, Selection);
            }
            var hint = (mode == CaptureMode.Window || mode == CaptureMode.Control || mode == CaptureMode.Fixed ? "클릭하여 선택" : "드래그하여 영역 선택") + " · Esc 취소";
            if (Selection.Width > 0)
                hint = Selection.Width + " × " + Selection.Height + " px  ·  " + hint;
            var cursor = PointToClient(Cursor.Position);
            var size = TextRenderer.MeasureText(hint, SystemFonts.MessageBoxFont);
            // Places the hint below and right of the cursor, pulling it left or up near the edges
            // so it stays on the form.
            var rect = new Rectangle(
                Math.Max(0, Math.Min(cursor.X + 18, Width - size.Width - 24)),
                Math.Max(0, Math.Min(cursor.Y + 22, Height - 38)),
                size.Width + 20, 32);
            using (var background = new SolidBrush(accent))
                e.Graphics.FillRectangle(background, rect);
            TextRenderer.DrawText(e.Graphics, hint, SystemFonts.MessageBoxFont,
                rect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
