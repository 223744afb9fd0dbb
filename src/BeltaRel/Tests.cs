/*
 * Runs one long self-check of the image engine, editors, windows, batch copier, capture joiner,
 * scroll stitcher and background-removal helper process. It reads fixture files from a "tests"
 * folder beside the executable and writes its outputs into a fresh GUID-named subfolder. Each
 * assertion goes through Check, which counts it and throws on failure. Fails asserts that an
 * action throws. The first failure ends the run: the catch writes the exception text to result.txt
 * and sets exit code 1, while a full pass writes a PASS line with the count. Private form members
 * are reached by reflection, and Application.DoEvents pumps messages so layout and async
 * continuations run.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace BeltaRel
{
    internal static class Tests
    {
        /// <summary>
        /// Number of assertions reached so far; it is reported only in the PASS line of result.txt.
        /// </summary>
        static int count;

        /// <summary>
        /// The count is raised before the test, so a failing check is counted too, though on
        /// failure only the exception text is written.
        /// </summary>
        static void Check(bool ok, string message)
        {
            count++;
            if (!ok) throw new Exception(message);
        }

        /// <summary>
        /// Any exception type counts as the expected failure, and the whole call is one check in
        /// the count.
        /// </summary>
        static void Fails(Action action, string message)
        {
            bool failed = false;
            try { action(); } catch { failed = true; }
            Check(failed, message);
        }

        /// <summary>
        /// Polls instead of blocking because the task may continue on this UI thread, and DoEvents
        /// lets those continuations run. GetResult afterwards rethrows the task's own exception, so
        /// a faulted task fails the run.
        /// </summary>
        static void Wait(System.Threading.Tasks.Task t)
        {
            while (!t.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
            t.GetAwaiter().GetResult();
        }

        public static void Run()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tests");
            Directory.CreateDirectory(folder);
            // A unique folder per run keeps the no-overwrite checks (WriteNew, batch copies) from
            // colliding with files left by an earlier run.
            string root = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                // The fixture names contain non-ASCII characters and a space, so loading also
                // exercises Unicode path handling.
                string webp = Path.Combine(folder, "webp", "투명 사진.webp");
                string animated = Path.Combine(folder, "webp", "움직임.webp");
                using (Bitmap first = Engine.Load(webp))
                {
                    Check(first.Size == new Size(160, 100), "WebP size");
                    // Pixel (0,0) must be fully transparent and (30,30) exactly half alpha, 128,
                    // so the decoder keeps partial alpha rather than flattening it.
                    Check(first.GetPixel(0, 0).A == 0 && first.GetPixel(30, 30).A == 128, "WebP alpha preserved");
                    // The document gets its own copy, separate from first.
                    using (ImageDocument document = new ImageDocument((Bitmap)first.Clone()))
                    {
                        document.Crop(new Rectangle(10, 10, 40, 30));
                        document.AddText("test", new PointF(0, 0), 10, Color.White);
                        document.Mosaic(new Rectangle(0, 0, 10, 10), 4);
                        document.Save(Path.Combine(root, "webp-edited.png"), false);
                        // Only the 40x30 crop changes the size; the text and the mosaic inside it
                        // must leave the dimensions alone.
                        Check(document.Image.Size == new Size(40, 30), "WebP crop text mosaic PNG");
                    }
                }
                using (Bitmap frame = Engine.Load(animated))
                    Check(frame.GetPixel(30, 30).R > 240, "animated WebP first frame");
                using (Bitmap lossy = Engine.Load(Path.Combine(folder, "webp", "lossy.webp")))
                    Check(lossy.Width == 160, "lossy WebP decoded");
                Converted webpConverted = Engine.Convert(webp, new ConvertOptions(), CancellationToken.None);
                // Default options give JPEG output (0xFF is the first byte of a JPEG stream) that
                // is 1000 px wide.
                Check(webpConverted.Bytes[0] == 0xFF && webpConverted.Size.Width == 1000, "WebP batch JPG");
                Fails(() => Engine.Load(Path.Combine(folder, "webp", "bad.webp")), "bad WebP rejected");
                // LoadPath reports success as a bool, so a viewer that cannot open WebP fails
                // here.
                using (ViewerWindow viewer = new ViewerWindow(null, true)) Check(viewer.LoadPath(webp), "viewer WebP open");

                string lamp = Path.Combine(folder, "ai", "lamp.jpg");
                // The lamp fixture is probed at (10,10) in the background and at (360,140) on the
                // object.
                using (Bitmap source = Engine.Load(lamp))
                using (Bitmap cut = BackgroundRemoval.Remove(source))
                {
                    Check(cut.Size == source.Size, "AI keeps source dimensions");
                    Check(cut.GetPixel(10, 10).A < 30, "AI removes lamp background");
                    Check(cut.GetPixel(360, 140).A > 220, "AI retains lamp object");
                    using (CutoutEditor editor = new CutoutEditor(source, cut))
                    {
                        editor.Show(); Application.DoEvents();
                        using (Bitmap shot = new Bitmap(editor.Width, editor.Height)) { editor.DrawToBitmap(shot, new Rectangle(0, 0, editor.Width, editor.Height)); shot.Save(Path.Combine(folder, "cutout-editor.png")); }
                        // With Restore on, the brush brings back the source's alpha; with it off,
                        // it erases to alpha 0.
                        editor.Canvas.BrushSize = 30; editor.Canvas.Restore = true;
                        // A stroke on the lamp must leave the rest of the picture alone, the
                        // transparent corner included.
                        editor.Canvas.BrushAt(360, 140);
                        Check(editor.Canvas.Result.GetPixel(5, 5).A < 30, "brush touches only its own pixels");
                        editor.Canvas.BrushAt(10, 10);
                        // (10,10) was cut to near-transparent, and the opaque source gives 255
                        // once restored.
                        Check(editor.Canvas.Result.GetPixel(10, 10).A == 255, "restore brush source alpha");
                        editor.Canvas.Restore = false; editor.Canvas.BrushAt(10, 10);
                        Check(editor.Canvas.Result.GetPixel(10, 10).A == 0, "erase brush alpha");
                        using (Bitmap exported = editor.Export())
                        {
                            using (ImageDocument document = new ImageDocument((Bitmap)source.Clone()))
                            {
                                // Replace is checked as one undoable step: undo must bring back
                                // the opaque source pixel and redo the cut one.
                                document.Replace((Bitmap)exported.Clone());
                                string path = Path.Combine(root, "cutout.png");
                                document.Save(path, false);
                                using (Bitmap saved = Engine.Load(path)) Check(saved.GetPixel(10, 10).A == 0, "transparent PNG roundtrip");
                                document.Undo(); Check(document.Image.GetPixel(10, 10).A == 255, "cutout undo restores original");
                                document.Redo(); Check(document.Image.GetPixel(10, 10).A == 0, "cutout redo");
                            }
                        }
                        // Reads the editor's private "background" chooser; index 1 is the choice
                        // that fills transparent pixels with white.
                        ChoiceButton choice = (ChoiceButton)typeof(CutoutEditor).GetField("background", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor);
                        choice.SelectedIndex = 1;
                        using (Bitmap composite = editor.Export()) Check(composite.GetPixel(10, 10).ToArgb() == Color.White.ToArgb(), "white background composited");
                        editor.Close();
                    }
                }

                // The synthetic source is 400x200, red with a blue band over x 100–299. It gets a
                // non-ASCII name, and its bytes are kept so the final check can prove no step
                // rewrote it.
                string original = Path.Combine(root, "제품.png");
                using (Bitmap source = new Bitmap(400, 200))
                {
                    using (Graphics g = Graphics.FromImage(source))
                    {
                        g.Clear(Color.Red);
                        g.FillRectangle(Brushes.Blue, 100, 0, 200, 200);
                    }
                    source.Save(original, ImageFormat.Png);
                }
                byte[] sourceBytes = File.ReadAllBytes(original);

                ConvertOptions options = new ConvertOptions();
                // Traced for the default 1000x1000: fitting 400x200 scales by 2.5 to 1000x500,
                // centred with 250 white rows above and below. So (500,5) is white padding, and
                // the blue band lands at x 250–749, covering the centre (500,500).
                Converted naver = Engine.Convert(original, options, CancellationToken.None);
                Check(naver.Size == new Size(1000, 1000), "naver square dimensions");
                // The limit is checked against the actual encoded byte count.
                Check(naver.Bytes.Length <= options.Limit, "actual byte limit");
                using (Bitmap source = Engine.Load(original))
                using (Bitmap fitted = Engine.Render(source, options))
                {
                    Check(fitted.GetPixel(500, 5).ToArgb() == Color.White.ToArgb(), "white padding retains image");
                    Check(fitted.GetPixel(500, 500).B > 200, "center retained");
                }
                // With crop on, covering the square scales by 5 to 2000x1000. The centred 1000 px
                // window maps back to source x 100–300, exactly the blue band, so even the top
                // edge is blue.
                options.Crop = true;
                using (Bitmap source = Engine.Load(original))
                // Cropping brings the blue band to the top edge; white padding has R 255 there.
                using (Bitmap cropped = Engine.Render(source, options)) Check(cropped.GetPixel(500, 5).B > 200 && cropped.GetPixel(500, 5).R < 60, "center crop fills square");
                // Height 0 lets the height follow the aspect ratio: 860 × 200 / 400 = 430.
                options.Width = 860;
                options.Height = 0;
                Converted custom = Engine.Convert(original, options, CancellationToken.None);
                Check(custom.Size == new Size(860, 430), "860 detail keeps aspect ratio");
                options.Height = 860;
                options.Png = true;
                Converted customPng = Engine.Convert(original, options, CancellationToken.None);
                // 137 (0x89) is the first byte of the PNG signature; with both sides set to 860
                // the output is an exact square.
                Check(customPng.Bytes[0] == 137 && customPng.Size == new Size(860, 860), "PNG and requested square");
                // No encoding fits in 10 bytes, so both the PNG and the JPG path must throw rather
                // than return an oversized result.
                options.Limit = 10;
                Fails(() => Engine.Convert(original, options, CancellationToken.None), "oversized PNG rejected");
                options.Png = false;
                Fails(() => Engine.Convert(original, options, CancellationToken.None), "impossible JPG cap rejected without changing dimensions");
                CancellationTokenSource cancel = new CancellationTokenSource();
                cancel.Cancel();
                // The token is already cancelled before the call, so Convert must notice it up
                // front.
                Fails(() => Engine.Convert(original, new ConvertOptions(), cancel.Token), "cancel respected");

                // The number is padded to the given width (1 → "01"), never truncated (100 stays
                // "100"), and the flag picks png over jpg.
                Check(Engine.Name("main", 1, 2, false) == "main01.jpg", "main filename");
                Check(Engine.Name("sub", 2, 2, true) == "sub02.png", "sub filename");
                Check(Engine.Name("main", 100, 2, false) == "main100.jpg", "number not truncated");
                // A prefix with path segments would let exports land outside the chosen folder; ".."
                // alone is refused too, not only through its separator.
                Fails(() => Engine.Name("../outside", 1, 2, false), "path traversal prefix rejected");
                Fails(() => Engine.Name("..", 1, 2, false), "path traversal prefix rejected");

                // WriteNew must refuse a path that already exists; the first byte 1 proves the
                // file kept its original content.
                string write = Path.Combine(root, "protected.jpg");
                Engine.WriteNew(write, new byte[] { 1 });
                Fails(() => Engine.WriteNew(write, new byte[] { 2 }), "existing file not overwritten");
                Check(File.ReadAllBytes(write)[0] == 1, "existing bytes untouched");
                // The file has a .png name but text content, so rejection must come from decoding
                // rather than the extension.
                string bad = Path.Combine(root, "bad.png");
                File.WriteAllText(bad, "invalid image");
                Fails(() => Engine.Load(bad), "invalid image rejected");

                using (MainWindow form = new MainWindow(true))
                {
                    form.Show();
                    Application.DoEvents();
                    Wait(form.AddPaths(new[] { original }));
                    Wait(form.ConvertBatch());
                    // Export returns the directory it wrote into, and the default naming starts at
                    // main01.jpg.
                    string exported = form.Export(root);
                    string uiFile = Path.Combine(exported, "main01.jpg");
                    Check(File.Exists(uiFile), "UI conversion exports numbered file");
                    using (Bitmap outBitmap = new Bitmap(uiFile))
                        Check(outBitmap.Size == new Size(1000, 1000), "export image dimensions");
                    // Changing the preset through the private chooser must invalidate the
                    // converted results, so Export throws until ConvertBatch runs again.
                    ChoiceButton presets = (ChoiceButton)typeof(MainWindow).GetField("presets", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                    presets.SelectedIndex = 1;
                    Fails(() => form.Export(root), "settings change invalidates stale results");
                    Wait(form.ConvertBatch());
                    // The form is shrunk to its minimum size before the screenshot, so the saved
                    // image shows the tightest layout.
                    form.Size = form.MinimumSize;
                    Application.DoEvents();
                    using (Bitmap shot = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(shot, new Rectangle(0,0,form.Width,form.Height)); shot.Save(Path.Combine(folder,"main.png")); }
                    // Two copies are appended after the original, giving three grid rows. Only the
                    // third is renamed to "sub" through the private ApplyNames. The expected files
                    // main01, main02 and sub01 show that each prefix keeps its own counter.
                    string second = Path.Combine(root, "제품2.png"), third = Path.Combine(root, "제품3.png");
                    File.Copy(original, second); File.Copy(original, third);
                    Wait(form.AddPaths(new[]{second,third}));
                    var grid = (DataGridView)typeof(MainWindow).GetField("grid", BindingFlags.Instance|BindingFlags.NonPublic).GetValue(form);
                    var prefix = (ComboBox)typeof(MainWindow).GetField("prefix", BindingFlags.Instance|BindingFlags.NonPublic).GetValue(form);
                    grid.ClearSelection(); grid.Rows[2].Selected=true; prefix.Text="sub";
                    var apply = typeof(MainWindow).GetMethod("ApplyNames", BindingFlags.Instance|BindingFlags.NonPublic);
                    apply.Invoke(form, new object[]{false}); Wait(form.ConvertBatch());
                    string directory=form.Export(root);
                    Check(File.Exists(Path.Combine(directory,"main01.jpg")) && File.Exists(Path.Combine(directory,"main02.jpg")) && File.Exists(Path.Combine(directory,"sub01.jpg")), "independent main/sub numbering through real export");
                    form.Close();
                }

                using (ImageDocument document = new ImageDocument(Engine.Load(original)))
                {
                    // Crop and rotate then run on the resized 800x400 image. Rotating 300x200
                    // swaps the sides to 200x300.
                    document.ResizeImage(800, 400);
                    Check(document.Image.Size == new Size(800, 400), "viewer resize pixels");
                    document.Crop(new Rectangle(100, 50, 300, 200));
                    Check(document.Image.Size == new Size(300, 200), "crop dimensions");
                    document.Undo(); Check(document.Image.Size == new Size(800, 400), "undo crop");
                    document.Redo(); Check(document.Image.Size == new Size(300, 200), "redo crop");
                    document.Rotate(true); Check(document.Image.Size == new Size(200, 300), "rotate dimensions");
                    document.AddText("BRINOZO", new PointF(5, 5), 28, Color.White);
                    // The sticker placed near (100,120) at size 70 must cover (100,100) with a
                    // red-heavy colour.
                    document.Sticker(0, new PointF(100, 120), 70f);
                    Check(document.Image.GetPixel(100, 100).R > 200, "sticker rendered");
                    string edited = Path.Combine(root, "편집 결과.png");
                    document.Save(edited, false);
                    using (Bitmap savedViewer = new Bitmap(edited)) Check(savedViewer.Size == new Size(200, 300), "edited PNG saved");
                    // Saving clears Dirty and the next edit sets it again, so the flag tracks
                    // unsaved changes.
                    Check(!document.Dirty, "save clears dirty");
                    document.AddText("test", new PointF(5, 5), 20, Color.Black);
                    Check(document.Dirty, "edit marks dirty");
                    document.Save(Path.Combine(root, "편집 결과.jpg"), true);
                    Check(File.Exists(Path.Combine(root, "편집 결과.jpg")), "JPEG save");
                    // 30000x30000 is rejected before allocation.
                    Fails(() => document.ResizeImage(30000, 30000), "oversized resize rejected");
                }

                using (Bitmap source = new Bitmap(100, 80))
                {
                    // The gradient gives every pixel a distinct colour (R = 2x up to 198, G = 3y
                    // up to 237). So (21,21) and (28,28) can only match if the mosaic merged them
                    // into one block.
                    for (int y = 0; y < 80; y++) for (int x = 0; x < 100; x++) source.SetPixel(x, y, Color.FromArgb(x * 2, y * 3, 10));
                    using (ImageDocument document = new ImageDocument((Bitmap)source.Clone()))
                    {
                        document.Mosaic(new Rectangle(20, 20, 30, 30), 10);
                        Check(document.Image.GetPixel(21, 21) == document.Image.GetPixel(28, 28), "mosaic blocks");
                        Check(document.Image.GetPixel(5, 5) == source.GetPixel(5, 5), "mosaic outside preserved");
                        document.Undo();
                        // Exact equality after Undo shows the earlier pixels are restored, not
                        // re-rendered.
                        Check(document.Image.GetPixel(21, 21) == source.GetPixel(21, 21), "mosaic undo exact");
                    }
                }

                using (ViewerWindow viewer = new ViewerWindow(null, true))
                {
                    viewer.Show(); Application.DoEvents();
                    Check(viewer.LoadPath(original), "viewer loads spaced Unicode path");
                    // At the minimum window size the picture is drawn scaled, so the drag must be
                    // mapped from screen to image pixels.
                    viewer.Size = viewer.MinimumSize; Application.DoEvents();
                    viewer.Canvas.Tool = ViewerTool.Crop;
                    RectangleF area=viewer.Canvas.ImageBounds;
                    // The drag runs from 25% to 75% of the displayed image bounds, which should
                    // select half of 400x200, i.e. 200x100, allowing 2 px for rounding.
                    int x1=(int)(area.Left+area.Width*.25), y1=(int)(area.Top+area.Height*.25), x2=(int)(area.Left+area.Width*.75), y2=(int)(area.Top+area.Height*.75);
                    // The protected mouse handlers are invoked directly, so the crop tool's own
                    // logic runs without real input.
                    MethodInfo down=typeof(ImageCanvas).GetMethod("OnMouseDown",BindingFlags.Instance|BindingFlags.NonPublic), move=typeof(ImageCanvas).GetMethod("OnMouseMove",BindingFlags.Instance|BindingFlags.NonPublic), up=typeof(ImageCanvas).GetMethod("OnMouseUp",BindingFlags.Instance|BindingFlags.NonPublic);
                    down.Invoke(viewer.Canvas,new object[]{new MouseEventArgs(MouseButtons.Left,1,x1,y1,0)});
                    move.Invoke(viewer.Canvas,new object[]{new MouseEventArgs(MouseButtons.Left,0,x2,y2,0)});
                    up.Invoke(viewer.Canvas,new object[]{new MouseEventArgs(MouseButtons.Left,1,x2,y2,0)});
                    Check(Math.Abs(viewer.Canvas.Document.Image.Width-200)<=2 && Math.Abs(viewer.Canvas.Document.Image.Height-100)<=2, "scaled mouse crop maps to source pixels");
                    viewer.Canvas.Document.Undo();
                    // Applies every theme in Theme.All in turn and saves a screenshot for each
                    // style index.
                    for (int style=0; style<Theme.All.Length; style++)
                    {
                        viewer.ApplyStyle(style); Application.DoEvents();
                        using (Bitmap screenshot=new Bitmap(viewer.Width, viewer.Height)) { viewer.DrawToBitmap(screenshot, new Rectangle(0, 0, viewer.Width, viewer.Height)); screenshot.Save(Path.Combine(folder, "viewer-" + style + ".png")); }
                    }
                    viewer.Canvas.Document.Saved();
                    viewer.Close();
                }

                // Growing the window refits a fitted picture, and the status line must show the new
                // zoom, as it does for F11 and Esc.
                using (ViewerWindow viewer = new ViewerWindow(null, true))
                {
                    viewer.Show(); viewer.Size = viewer.MinimumSize; viewer.LoadPath(lamp); Application.DoEvents();
                    // The lamp loads while the window is at its minimum size, so the fitted scale
                    // grows once the window is enlarged.
                    float before = viewer.Canvas.ScaleFactor;
                    viewer.Size = new Size(1400, 1000); Application.DoEvents();
                    // The status label is private. The expected text formats the scale with no
                    // decimals, e.g. 0.5 → "보기 50%".
                    string status = ((Label)typeof(ViewerWindow).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(viewer)).Text;
                    Check(viewer.Canvas.ScaleFactor > before && status.Contains($"보기 {viewer.Canvas.ScaleFactor * 100:0}%"), "status follows a refit");
                    viewer.Close();
                }

                // RemoveBackground is started, then its private token source is cancelled while
                // the task runs. After Wait, the document must still be clean, the "removing" flag
                // cleared and the canvas enabled again.
                using (ViewerWindow viewer=new ViewerWindow(null, true)) { viewer.Show(); Application.DoEvents(); viewer.LoadPath(original); System.Threading.Tasks.Task work=(System.Threading.Tasks.Task)typeof(ViewerWindow).GetMethod("RemoveBackground",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(viewer,null); CancellationTokenSource cancellation=(CancellationTokenSource)typeof(ViewerWindow).GetField("removeCancel",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(viewer); cancellation.Cancel(); Wait(work); Check(!viewer.Canvas.Document.Dirty,"AI cancellation preserves document"); Check(!(bool)typeof(ViewerWindow).GetField("removing",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(viewer) && viewer.Canvas.Enabled,"AI cancellation unlocks UI"); viewer.Close(); }

                // Renamed copies into a folder and into one ZIP; a second run into the same folder
                // is refused rather than overwriting.
                string copies = Path.Combine(root, "copies");
                Directory.CreateDirectory(copies);
                string[] batch = { original, lamp };
                // Numbering starts at 9, so the two files become 09 and 10. Each keeps its source
                // extension, and the lamp copy must match its source byte for byte.
                BatchFiles.Save(batch, "item", 9, copies, false);
                Check(File.Exists(Path.Combine(copies, "item09.png")) && File.ReadAllBytes(Path.Combine(copies, "item10.jpg")).SequenceEqual(File.ReadAllBytes(lamp)), "batch renamed copies");
                Fails(() => BatchFiles.Save(batch, "item", 9, copies, false), "batch copy never overwrites");
                string zip = Path.Combine(root, "renamed.zip");
                // The ZIP entries must appear in input order with the same naming: item01.png,
                // then item02.jpg.
                BatchFiles.Save(batch, "item", 1, zip, true);
                using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
                    Check(archive.Entries.Select(e => e.FullName).SequenceEqual(new[] { "item01.png", "item02.jpg" }), "batch ZIP entries");

                // Vertical join keeps each capture at its own size, left-aligned on white; a joined
                // size past 25,000 px is refused.
                using (Bitmap red = new Bitmap(30, 20), blue = new Bitmap(50, 10))
                {
                    using (Graphics g = Graphics.FromImage(red)) g.Clear(Color.Red);
                    using (Graphics g = Graphics.FromImage(blue)) g.Clear(Color.Blue);
                    // Red 30x20 and blue 50x10 with a 5 px gap give width max(30,50) = 50 and
                    // height 20 + 5 + 10 = 35. (40,5) lies right of the red block, so it is white,
                    // and the blue starts at row 25.
                    using (Bitmap merged = SolreNia.CaptureJoin.Merge(new[] { red, blue }, false, 5))
                        Check(merged.Size == new Size(50, 35) && merged.GetPixel(0, 0).R == 255 && merged.GetPixel(40, 5).ToArgb() == Color.White.ToArgb() && merged.GetPixel(0, 25).B == 255, "capture join layout");
                    // The gap of 25000 exceeds the limit in either direction: 20 + 25000 + 10 =
                    // 25030 tall or 30 + 25000 + 50 = 25080 wide.
                    Fails(() => SolreNia.CaptureJoin.Merge(new[] { red, blue }, true, 25000), "capture join size refused");
                    // The clipboard may encode the copied picture only when another program asks, so
                    // 합쳐서 복사 must not dispose what it hands over.
                    using (var join = new SolreNia.CaptureJoinWindow(red))
                    {
                        Bitmap copied = null;
                        // Replacing CopyImage captures the bitmap that would go to the clipboard,
                        // so the test can check it is still usable after the click.
                        join.CopyImage = image => copied = image;
                        join.Show(); Application.DoEvents();
                        // Finds the button by its caption among the buttons in the window's
                        // FlowLayoutPanel bars.
                        join.Controls.OfType<FlowLayoutPanel>().SelectMany(bar => bar.Controls.OfType<Button>()).First(button => button.Text == "합쳐서 복사").PerformClick();
                        Check(copied != null && copied.GetPixel(0, 0).R == 255, "joined copy stays usable");
                        // The test now holds the copied bitmap and disposes it itself.
                        copied.Dispose(); join.Close();
                    }
                }

                // Two frames of one page, the second scrolled by 37 rows: the shift is found and the
                // join grows by exactly that; an unrelated frame gives -1.
                using (Bitmap page = new Bitmap(120, 400))
                {
                    // The colour formula varies from row to row, so only the true 37-row offset
                    // lines the two frames up.
                    for (int y = 0; y < 400; y++) for (int x = 0; x < 120; x++) page.SetPixel(x, y, Color.FromArgb((x * 7 + y * 13) % 256, y * y % 256, x * y % 256));
                    using (Bitmap top = page.Clone(new Rectangle(0, 0, 120, 200), PixelFormat.Format32bppArgb), scrolled = page.Clone(new Rectangle(0, 37, 120, 200), PixelFormat.Format32bppArgb), other = new Bitmap(120, 200))
                    {
                        Check(WeldeLio.ScrollCapture.FindShift(top, scrolled) == 37, "scroll shift found");
                        // Appending adds only the 37 new rows, giving 200 + 37 = 237. Row 230
                        // comes from row 193 of the scrolled frame and must equal the page pixel.
                        using (Bitmap joined = WeldeLio.ScrollCapture.Append(top, scrolled, 37))
                            Check(joined.Height == 237 && joined.GetPixel(60, 230) == page.GetPixel(60, 230), "scroll frames appended");
                        // The blank bitmap shares no rows with the page, so no shift is found.
                        Check(WeldeLio.ScrollCapture.FindShift(top, other) == -1, "unrelated frames rejected");
                    }
                }

                // The viewer runs background removal as a second process of this exe: a cut-out PNG
                // on success, exit code 1 and the message in the error file on a bad input.
                string cutFile = Path.Combine(root, "cut.png"), errorFile = Path.Combine(root, "error.txt");
                // Starts this same executable with the helper switch and three quoted paths, so
                // paths with spaces survive. It waits for the process to exit and returns its exit
                // code.
                Func<string, int> helper = input =>
                {
                    using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--remove-background \"" + input + "\" \"" + cutFile + "\" \"" + errorFile + "\"") { UseShellExecute = false }))
                    { process.WaitForExit(); return process.ExitCode; }
                };
                Check(helper(lamp) == 0, "background helper exit code");
                using (Bitmap cut = Engine.Load(cutFile)) Check(cut.GetPixel(10, 10).A < 30 && cut.GetPixel(360, 140).A > 220, "background helper process");
                // The text-only bad.png must end the helper with exit code 1 and a non-empty
                // message in the error file.
                Check(helper(bad) == 1 && File.ReadAllText(errorFile).Length > 0, "background helper error file");

                // The source PNG must be byte-identical to its bytes read before any processing.
                Check(File.ReadAllBytes(original).SequenceEqual(sourceBytes), "source byte-for-byte unchanged");
                File.WriteAllText(Path.Combine(folder, "result.txt"), "PASS: " + count + " checks; dimensions, padding/crop, actual byte limits, filename validation, cancellation, preservation, UI conversion/export.");
            }
            catch (Exception error)
            {
                // The full exception text, message and stack, names the failing check; exit code 1
                // lets a caller detect the failure.
                File.WriteAllText(Path.Combine(folder, "result.txt"), error.ToString());
                Environment.ExitCode = 1;
            }
        }
    }
}
