/*
 * Collects screen captures and stitches them, at their original pixel sizes, into one image,
 * either stacked vertically or placed side by side with a white gap. The region capture hides the
 * window and its visible owners, lets the user select an area on a grab of the whole virtual
 * screen, and then restores them. The editor window keeps an ordered list of captured bitmaps and
 * rebuilds a merged preview on every change. The same merge is repeated to copy, save or return
 * the result. The window tracks whether the current merge has been delivered so it can warn before
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WeldeLio;

namespace SolreNia;

internal static class CaptureJoin
{
    /// <summary>
    /// Sums along the join axis and takes the maximum across it, in long arithmetic. Two 1000×800
    /// images stacked vertically with a gap of 10 give 1000×1610. The limits are at most 25,000 px
    /// per side and 32,000,000 px in total, and a negative gap is rejected after the sums are
    /// computed.
    /// </summary>
    public static Size Measure(IList<Bitmap> images, bool horizontal, int gap)
    {
        if (images.Count == 0) throw new InvalidOperationException("먼저 캡쳐를 추가하세요.");
        long width = horizontal ? images.Sum(x => (long)x.Width) + (long)gap * (images.Count - 1) : images.Max(x => x.Width);
        long height = horizontal ? images.Max(x => x.Height) : images.Sum(x => (long)x.Height) + (long)gap * (images.Count - 1);
        if (gap < 0 || width > 25000 || height > 25000 || width * height > 32000000L)
            throw new InvalidOperationException("합친 이미지가 너무 큽니다. 3,200만 픽셀·한 변 25,000px 이하로 장수나 간격을 줄여주세요.");
        return new Size((int)width, (int)height);
    }

    /// <summary>
    /// The caller owns the returned bitmap. If drawing fails, the canvas is disposed before the
    /// exception is rethrown.
    /// </summary>
    public static Bitmap Merge(IList<Bitmap> images, bool horizontal, int gap)
    {
        Size size = Measure(images, horizontal, gap); // 크기 검증은 비트맵을 만들기 전에 끝낸다.
        var canvas = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
        try
        {
            using var graphics = Graphics.FromImage(canvas);
            graphics.Clear(Color.White);
            int x = 0, y = 0; // 각 이미지의 원본 해상도를 그대로 배치
            foreach (var image in images)
            {
                // Each image is drawn at the running offset, so the gap is added only between
                // images and never after the last one.
                graphics.DrawImageUnscaled(image, x, y);
                if (horizontal) x += image.Width + gap; else y += image.Height + gap;
            }
            return canvas;
        }
        catch { canvas.Dispose(); throw; }
    }

    // 방해 창을 잠시 숨긴 뒤 영역 선택기(멀티모니터 지원)로 화면의 임의 영역을 캡쳐한다.
    public static Task<Bitmap?> Region(Form window) =>
        Region<Bitmap>(window, CaptureMode.Region, (capture, selection, _) => Task.FromResult(capture.Clone(selection, PixelFormat.Format32bppArgb)));

    // 스크롤 캡쳐: 같은 선택기로 영역을 고른 뒤, 창을 숨긴 채 그 화면 영역(화면 좌표)을 스크롤하며 잇는다.
    public static Task<ScrollResult?> Scroll(Form window) =>
        Region<ScrollResult>(window, CaptureMode.Scroll, (_, selection, desktop) => ScrollCapture.Run(new Rectangle(selection.X + desktop.X, selection.Y + desktop.Y, selection.Width, selection.Height)));

    /// <summary>
    /// Hides the windows, lets the user pick an area on a snapshot of the desktop, and hands the
    /// snapshot, the selection (snapshot coordinates) and the desktop bounds to take while the
    /// windows are still hidden.
    /// </summary>
    private static async Task<T?> Region<T>(Form window, CaptureMode mode, Func<Bitmap, Rectangle, Rectangle, Task<T>> take) where T : class
    {
        // Walks the owner chain from the given window upward and keeps only visible forms. The
        // forms are made fully transparent rather than hidden, and their opacities are saved by
        // index so they can be restored.
        var hidden = new List<Form>();
        for (Form? w = window; w != null; w = w.Owner) if (w.Visible) hidden.Add(w);
        double[] opacity = hidden.Select(f => f.Opacity).ToArray();
        foreach (var w in hidden) w.Opacity = 0;
        try
        {
            // 숨김 + 잔상 제거 후에만 화면을 읽도록 최소 1회(≈0.3초) 다시 그릴 시간을 준다.
            await Task.Delay(300);
            // 다중 모니터 전체는 64MP를 넘을 수 있으므로 캡처 자체를 막아 프로세스가 죽지 않게 한다.
            Rectangle bounds = SystemInformation.VirtualScreen;
            // The check uses long multiplication so a very large virtual screen cannot overflow
            // int before the comparison.
            if ((long)bounds.Width * bounds.Height > 64000000L)
                throw new InvalidOperationException("전체 화면이 너무 큽니다. 연결된 화면 수 또는 해상도를 줄여주세요.");
            using var capture = Native.Grab(bounds);
            using var picker = new SelectionForm(capture, bounds, mode, Size.Empty, Color.FromArgb(36, 99, 235), new List<WindowRegion>());
            // Cancelling returns null and leaves the list untouched; take copies what it keeps, so
            // the full-screen grab can be disposed.
            return picker.ShowDialog() != DialogResult.OK ? null : await take(capture, picker.Selection, bounds);
        }
        finally
        {
            // Restores in reverse order of collection and skips forms closed meanwhile, then
            // reactivates the starting window.
            for (int i = hidden.Count - 1; i >= 0; i--) if (!hidden[i].IsDisposed) hidden[i].Opacity = opacity[i];
            if (!window.IsDisposed) window.Activate();
        }
    }
}

/// <summary>
/// An editing window over an owned list of bitmaps. Every list change goes through RefreshPreview,
/// which rebuilds the list box, the preview and the info text.
/// </summary>
internal sealed class CaptureJoinWindow : Form
{
    private readonly List<Bitmap> images = new();
    private readonly ListBox list = new() { Dock = DockStyle.Left, Width = 200 };
    private readonly PictureBox preview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(40, 44, 50) };
    private readonly Label info = new() { Dock = DockStyle.Bottom, Height = 45 };
    private readonly ComboBox direction = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 95 };
    private readonly NumericUpDown gap = new() { Minimum = 0, Maximum = 100, Width = 55 };
    private readonly FlowLayoutPanel bar = new() { Dock = DockStyle.Top, AutoSize = true };
    private bool busy;
    /// <summary>
    /// Set when the current merge has been copied, saved or applied; any edit or preview rebuild
    /// clears it.
    /// </summary>
    private bool delivered;

    /// <summary>
    /// Dispose also disposes this field, so a caller that keeps Result must copy it or set the
    /// field to null before disposing the window.
    /// </summary>
    public Bitmap? Result;

    /// <summary>
    /// These delegates can be replaced, so capture and clipboard calls can be swapped without
    /// changing the buttons.
    /// </summary>
    internal Func<Form, Task<Bitmap?>> CaptureRegion = CaptureJoin.Region;
    internal Action<Bitmap> CopyImage = Clipboard.SetImage;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The preview bitmap is a separate merge owned by this window, so it is disposed
            // independently of the source images.
            if (preview.Image is { } previous) { previous.Dispose(); preview.Image = null; }
            foreach (var image in images) image.Dispose();
            images.Clear();
            if (Result != null) { Result.Dispose(); Result = null; } // 중간 합성 결과도 해제한다
        }
        base.Dispose(disposing);
    }

    public CaptureJoinWindow(Bitmap? first)
    {
        Text = "추가 캡쳐 · 여러 장을 하나로"; Size = new Size(1040, 720); MinimumSize = new Size(700, 500);
        StartPosition = FormStartPosition.CenterParent; Font = new Font("Malgun Gothic", 10f);
        Controls.Add(preview); Controls.Add(list); Controls.Add(info); Controls.Add(bar);
        direction.Items.AddRange(new object[] { "세로 합치기", "가로 합치기" }); direction.SelectedIndex = 0;
        Button("추가 캡쳐", async () => await AddRegion());
        Button("↑ 순서", () => MoveItem(-1)); Button("↓ 순서", () => MoveItem(1));
        Button("선택 삭제", Remove);
        bar.Controls.Add(direction); bar.Controls.Add(new Label { Text = "간격", AutoSize = true, Margin = new Padding(4, 8, 2, 0) }); bar.Controls.Add(gap);
        Button("합쳐서 복사", () => { CopyImage(CaptureJoin.Merge(images, direction.SelectedIndex == 1, (int)gap.Value)); delivered = true; info.Text = "합친 이미지 1장을 복사했습니다. Ctrl+V로 붙여넣으세요."; });
        Button("PNG 저장", Save);
        // 편집창 이미지에 합치기: 결과를 Result에 담고 창을 닫는다.
        Button("편집창에 적용", () => { Result = CaptureJoin.Merge(images, direction.SelectedIndex == 1, (int)gap.Value); delivered = true; DialogResult = DialogResult.OK; Close(); });
        direction.SelectedIndexChanged += (_, _) => RefreshPreview(); gap.ValueChanged += (_, _) => RefreshPreview();
        // Copies the initial bitmap, so the caller keeps ownership of its own instance.
        if (first != null) images.Add(new Bitmap(first));
        RefreshPreview();
        FormClosing += (s, e) =>
        {
            // Closing is blocked while a capture is in progress. Otherwise a confirmation is asked
            // only when two or more images exist and the merge was never delivered.
            if (busy) { e.Cancel = true; return; }
            if (!delivered && images.Count > 1 && MessageBox.Show(this, "합친 결과를 복사·저장하지 않았습니다. 닫을까요?", "추가 캡쳐", MessageBoxButtons.YesNo) != DialogResult.Yes) e.Cancel = true;
        };
    }

    private void Button(string label, Action action)
    {
        var button = new Button { Text = label, AutoSize = true, Height = 34 };
        // Exceptions from an action, such as a merge that exceeds size limits, are shown in the
        // info label instead of propagating.
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { info.Text = ex.Message; } };
        bar.Controls.Add(button);
    }

    private async Task AddRegion()
    {
        // Disabling the button bar and setting busy keeps a second capture from starting while the
        // first awaits.
        if (busy) return; busy = true; bar.Enabled = false;
        // A capture that would exceed 50 images or 32,000,000 source pixels in total is disposed
        // before the error is raised. For example, 30,000,000 existing pixels plus a 1920×1080
        // capture gives 32,073,600, which is rejected.
        try { if (await CaptureRegion(this) is { } image) { if (images.Count >= 50 || images.Sum(x => (long)x.Width * x.Height) + (long)image.Width * image.Height > 32000000L) { image.Dispose(); throw new InvalidOperationException("최대 50장·원본 합계 3,200만 픽셀까지 추가할 수 있습니다."); } images.Add(image); delivered = false; RefreshPreview(); } }
        catch (Exception ex) { info.Text = "추가 캡쳐 실패: " + ex.Message; }
        finally { busy = false; bar.Enabled = true; }
    }
    /// <summary>
    /// Moves the selected bitmap one position. For example, index 2 with delta -1 moves to 1. The
    /// selection is set after the refresh because the refresh always selects the last item.
    /// </summary>
    private void MoveItem(int delta)
    {
        int index = list.SelectedIndex, target = index + delta;
        if (index < 0 || target < 0 || target >= images.Count) return;
        var item = images[index]; images.RemoveAt(index); images.Insert(target, item);
        delivered = false; RefreshPreview(); list.SelectedIndex = target;
    }
    private void Remove()
    {
        int index = list.SelectedIndex; if (index < 0) return;
        // The bitmap is disposed before removal because the list is its only owner.
        images[index].Dispose(); images.RemoveAt(index); delivered = false; RefreshPreview();
    }
    private void RefreshPreview()
    {
        try
        {
            list.Items.Clear();
            for (int i = 0; i < images.Count; i++) list.Items.Add($"{i + 1}. {images[i].Width} × {images[i].Height}");
            if (list.Items.Count > 0) list.SelectedIndex = list.Items.Count - 1; // 마지막 항목을 선택한다
            // An empty list yields null instead of calling Merge, which would throw on zero
            // images.
            Bitmap merged = images.Count == 0 ? null! : CaptureJoin.Merge(images, direction.SelectedIndex == 1, (int)gap.Value);
            // The new preview is assigned before the old one is disposed, so the picture box never
            // holds a disposed bitmap.
            var old = preview.Image; preview.Image = merged; old?.Dispose();
            info.Text = merged == null ? "추가 캡쳐를 눌러 시작하세요. Esc로 취소하면 기존 목록은 유지됩니다." : $"{images.Count}장 → {merged.Width} × {merged.Height} px · 원본 크기 유지 · 흰 여백 · 편집창 적용 후 다시 편집 가능";
            delivered = false;
        }
        catch (Exception ex)
        {
            // 합성 실패 시 현재 미리보기를 닫고 메시지를 보여준다.
            var old = preview.Image; preview.Image = null; old?.Dispose();
            info.Text = ex.Message;
        }
    }
    private void Save()
    {
        using var dialog = new SaveFileDialog { Filter = "PNG 이미지|*.png", FileName = "합친캡쳐.png", OverwritePrompt = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The merge is built only after the dialog is confirmed and is disposed once written, so
        // cancelling leaves delivered unchanged.
        using var merged = CaptureJoin.Merge(images, direction.SelectedIndex == 1, (int)gap.Value);
        merged.Save(dialog.FileName, ImageFormat.Png); delivered = true;
        info.Text = "저장 완료: " + dialog.FileName;
    }
}
