using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolreNia;

/// <summary>
/// A form that draws its own frame: no system border, a caption strip with the title and the
/// minimise, maximise and close buttons, and a 1 px border. The strip is tagged "brinozo.chrome" so
/// the windows' style code leaves its colours to SetFrame.
/// </summary>
internal class SlimForm : Form
{
    private readonly Panel caption = new() { Dock = DockStyle.Top, Height = 32, Tag = "brinozo.chrome" };
    private readonly Label title = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
    private Color border = Color.Gray;
    private Point dragStart, formStart;

    public SlimForm()
    {
        FormBorderStyle = FormBorderStyle.None; Padding = new Padding(1);
        caption.Controls.Add(title);
        CaptionButton("✕", Close);
        CaptionButton("□", () => { MaximizedBounds = Screen.FromControl(this).WorkingArea; WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; });
        CaptionButton("—", () => WindowState = FormWindowState.Minimized);
        // Dragging the strip moves the window by the cursor's travel since the press.
        foreach (Control part in new Control[] { caption, title })
        {
            part.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { dragStart = Cursor.Position; formStart = Location; } };
            part.MouseMove += (_, e) => { if (e.Button == MouseButtons.Left && WindowState == FormWindowState.Normal) Location = new Point(formStart.X + Cursor.Position.X - dragStart.X, formStart.Y + Cursor.Position.Y - dragStart.Y); };
        }
        Controls.Add(caption);
    }

    private void CaptionButton(string text, Action action)
    {
        var button = new Button { Text = text, Dock = DockStyle.Right, Width = 44, FlatStyle = FlatStyle.Flat, TabStop = false };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => action();
        caption.Controls.Add(button);
    }

    /// <summary>
    /// Docking starts from the last control in the collection, so the strip is moved there after
    /// every addition and stays above the subclass's own top-docked panels.
    /// </summary>
    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (e.Control != caption) caption.SendToBack();
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); title.Text = Text; }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    internal void SetFrame(Color border, Color caption, Color text)
    {
        this.border = border; this.caption.BackColor = caption;
        foreach (Control part in this.caption.Controls) { part.BackColor = caption; part.ForeColor = text; }
        Invalidate();
    }

    /// <summary>
    /// Full screen shows only the content: no strip and no border.
    /// </summary>
    protected void SetFullScreenChrome(bool fullScreen) { caption.Visible = !fullScreen; Padding = new Padding(fullScreen ? 0 : 1); }
}
