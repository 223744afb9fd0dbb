/*
 * Runs the image viewer's main window. It builds a toolbar of buttons and drop-down groups, and
 * every entry goes through Guard. The picture lives in Canvas.Document, and most edits pass
 * through Change, which cancels any canvas gesture in progress, applies the action, refits the
 * view and refreshes the title and status line. Opening, capturing and composing replace that
 * document, and CanLeave offers to save unsaved work first. The captureBusy and removing flags
 * block loading, shortcuts and closing while an async capture or background removal is running.
 * Background removal starts this same executable as a child process and exchanges PNG files with
 * it through a temporary folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BeltaRel;

internal sealed class ViewerWindow : SolreNia.SlimForm
{
    /// <summary>
    /// Compose(false) reuses lastProject only while Canvas.Document.Image is still the very object
    /// stored in projectImage. Once any edit replaces the bitmap, the next editor starts from plain
    /// pixels instead.
    /// </summary>
    private CompositionProject? lastProject; private Bitmap? projectImage; internal readonly ImageCanvas Canvas = new(); private readonly Label status = new();
    /// <summary>
    /// captureBusy and removing guard re-entry. removeCancel is non-null only while
    /// RemoveBackground runs. currentStyle is an index into Theme.All.
    /// </summary>
    private readonly ToolStrip menu = new(); private readonly ToolStripDropDownButton styles = new("스타일"); private bool captureBusy, removing; private CancellationTokenSource? removeCancel; private int currentStyle;
    /// <summary>
    /// siblings holds the supported files in currentPath's folder, sorted case-insensitively, for
    /// Navigate. It is emptied for captures, which have no path.
    /// </summary>
    private readonly bool testing; private string? currentPath; private string[] siblings = Array.Empty<string>();
    /// <summary>
    /// normalBounds and normalState record the window as it was before FullScreen, so leaving full
    /// screen can restore it.
    /// </summary>
    private bool fullscreen; private Rectangle normalBounds; private FormWindowState normalState; private readonly string stylePath;

    /// <summary>
    /// With open set, it reads a saved project after CanLeave; otherwise it edits the current
    /// image. Only an OK result changes anything. The exported bitmap then becomes or replaces the
    /// document, which is marked edited.
    /// </summary>
    private void Compose(bool open)
    {
        CompositionEditor? editor;
        if(open)
        {
            if(!CanLeave()) return;
            using var dialog=new OpenFileDialog{Filter="편집 프로젝트|*.beltarel"};
            if(dialog.ShowDialog(this)!=DialogResult.OK) return;
            editor=new CompositionEditor(CompositionEditor.ReadProject(dialog.FileName));
        }
        else
        {
            if(Canvas.Document==null) return;
            // Reference equality, not pixel equality, decides whether the earlier project still
            // matches what is on screen.
            editor=ReferenceEquals(projectImage,Canvas.Document.Image)&&lastProject!=null?new CompositionEditor(CompositionEditor.Clone(lastProject)):new CompositionEditor(Canvas.Document.Image);
        }
        using(editor)
        {
            if(editor.ShowDialog(this)!=DialogResult.OK) return;
            var result=editor.Export();
            // Canvas.Document can be null here only on the open path, because the other path
            // returns early without a document.
            if(Canvas.Document==null) Canvas.Document=new ImageDocument(result);
            else Canvas.Document.Replace(result);
            Canvas.Document.MarkEdited();
            // A clone is kept because the editor is disposed when this using block ends.
            lastProject=CompositionEditor.Clone(editor.Project);
            projectImage=Canvas.Document.Image;
            Canvas.Fit();
            RefreshInfo();
        }
    }
    /// <summary>
    /// The flip is done on a clone that is handed to Replace, so the document's current bitmap
    /// object is not altered in place.
    /// </summary>
    private void Flip(bool horizontal)
    {
        Change(d=>{var next=(Bitmap)d.Image.Clone();next.RotateFlip(horizontal?RotateFlipType.RotateNoneFlipX:RotateFlipType.RotateNoneFlipY);d.Replace(next);});
    }
    /// <summary>
    /// The archive always holds a single entry named image.png, whatever name the ZIP itself is
    /// given.
    /// </summary>
    private void SaveZip()
    {
        if(Canvas.Document==null) return;
        using var dialog=new SaveFileDialog{Filter="ZIP 압축|*.zip",FileName="이미지.zip"};
        if(dialog.ShowDialog(this)!=DialogResult.OK) return;
        // The archive is written to a unique temp file next to the target and only then swapped
        // in. A failed write therefore leaves any existing ZIP untouched, and the finally removes
        // the leftover temp file. The PNG encoder needs a seekable stream, which a ZIP entry is
        // not, so the picture is encoded in memory first.
        var temp=dialog.FileName+"."+Guid.NewGuid().ToString("N")+".tmp";
        // MemoryStream.WriteTo copies the whole buffer regardless of the stream position left by
        // Save, so no rewind is needed.
        try{using(var archive=ZipFile.Open(temp,ZipArchiveMode.Create))using(var stream=archive.CreateEntry("image.png").Open())using(var png=new MemoryStream()){Canvas.Document.Image.Save(png,ImageFormat.Png);png.WriteTo(stream);}
            // File.Replace needs an existing destination file, which is why a new target is moved
            // into place with File.Move instead.
            if(File.Exists(dialog.FileName))File.Replace(temp,dialog.FileName,null);else File.Move(temp,dialog.FileName);
        }finally{if(File.Exists(temp))File.Delete(temp);}
    }

    /// <summary>
    /// Builds the toolbar and docked panels, restores the saved style and defers opening path until
    /// the window is shown. The test flag skips reading and writing the style file and makes
    /// LoadPath rethrow its errors.
    /// </summary>
    public ViewerWindow(string? path=null,bool test=false)
    {
        testing=test; Text="세움 이미지툴 v1.3.5"; ClientSize=new Size(1120,760); MinimumSize=new Size(980,620); StartPosition=FormStartPosition.CenterScreen;
        Font=new Font("맑은 고딕",10F); Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        stylePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BeltaRel","style.txt");
        var title=new Panel{Dock=DockStyle.Top,Height=78,Padding=new Padding(20,4,12,4)}; title.Controls.Add(new Label{Text="세움 이미지툴",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new Font(Font.FontFamily,21F,FontStyle.Bold)}); title.Controls.Add(new PromoPanel{Width=350});
        menu.Dock=DockStyle.Top; menu.GripStyle=ToolStripGripStyle.Hidden; menu.AutoSize=false; menu.Height=72; menu.Padding=new Padding(10,4,6,4); menu.ImageScalingSize=new Size(24,24); menu.CanOverflow=true;
        // The integer passed to Command and Group selects which icon Glyph draws.
        Command("새 캡쳐",0,()=>CaptureNew(false)); Command("스크롤 캡쳐",0,()=>CaptureNew(true)); Command("추가 캡쳐",0,JoinCaptures);
        var file=Group("파일",0);
        Item(file,"이미지 열기…  Ctrl+O",OpenDialog); Item(file,"다른 이름으로 저장…  Ctrl+Shift+S",()=>Save()); Item(file,"이미지 복사",Copy); Item(file,"연결 프로그램 설정 안내",()=>MessageBox.Show(this,"탐색기에서 사진을 우클릭 → 연결 프로그램 → 다른 앱 선택 → 세움 이미지툴을 선택하세요.\n항상 이 앱 사용을 선택하면 사진 더블클릭으로 열립니다.\n지원: JPG · JPEG · PNG · BMP · WebP. 움직이는 WebP는 첫 장을 편집합니다. 기본 앱은 자동으로 바꾸지 않습니다.","이미지 연결")); Item(file,"AI 엔진·오픈소스 안내",()=>Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ai","AI-README.txt")){UseShellExecute=true})); Item(file,"편집 프로젝트 열기…",()=>Compose(true)); Item(file,"현재 이미지 ZIP 저장…",SaveZip);
        var view=Group("보기",1);
        Item(view,"창에 맞춤",()=>Canvas.Fit()); Item(view,"원본 크기 (100%)",()=>Canvas.Actual()); Item(view,"확대 +",()=>Canvas.Zoom(1.2F)); Item(view,"축소 −",()=>Canvas.Zoom(1/1.2F)); Item(view,"전체 화면 / 돌아가기  F11",FullScreen);
        Command("이전",2,()=>Navigate(-1)); Command("다음",3,()=>Navigate(1));
        var edit=Group("편집",4);
        Item(edit,"이동 / 선택 해제",()=>SetTool(ViewerTool.Move)); Item(edit,"크기 조정…",ResizeImage); Item(edit,"자르기 · 영역 드래그",()=>SetTool(ViewerTool.Crop)); Item(edit,"텍스트 넣기…",TextInput); Item(edit,"텍스트 · 이미지 합성 편집…",()=>Compose(false)); Item(edit,"좌우 반전",()=>Flip(true)); Item(edit,"상하 반전",()=>Flip(false)); Item(edit,"배경색 · 테두리…",()=>Compose(false)); Item(edit,"모자이크 · 영역 드래그",()=>SetTool(ViewerTool.Mosaic));
        Item(edit,"오른쪽으로 90° 회전",()=>Change(d=>d.Rotate(true))); Item(edit,"왼쪽으로 90° 회전",()=>Change(d=>d.Rotate(false)));
        // Manual cutout is handed the current image for both arguments, and only an OK result
        // replaces the document.
        var remove=Group("배경 제거",4); Item(remove,"AI 자동 배경 제거…",async()=>await RemoveBackground()); Item(remove,"직접 지우기·복원…",()=>{if(Canvas.Document==null)return;using(var c=new CutoutEditor(Canvas.Document.Image,Canvas.Document.Image)){if(c.ShowDialog(this)==DialogResult.OK)Canvas.Document.Replace(c.Export());}});
        // k copies i because a for-loop variable is shared by all closures. Capturing i directly
        // would give every sticker the value 3 after the loop.
        var sticker=Group("이모티콘",5); for(int i=0;i<3;i++){int k=i;Item(sticker,new[]{"웃는 얼굴","하트","별"}[i],()=>Sticker(k));}
        Item(edit,"실행 취소  Ctrl+Z",()=>Change(d=>d.Undo())); Item(edit,"다시 실행  Ctrl+Y",()=>Change(d=>d.Redo())); Command("저장",8,()=>Save());
        // The batch converter opens as a modeless window owned by this one.
        var batch=Group("일괄 작업",9); Item(batch,"쇼핑몰 크기 · 용량 · 파일명 변환…",()=>{var main=new MainWindow(false);main.Show(this);}); Item(batch,"파일명 일괄 변경 · 복사본 저장…",()=>BatchFiles.Run(this,false)); Item(batch,"파일명 일괄 변경 · ZIP 저장…",()=>BatchFiles.Run(this,true));
        styles.DisplayStyle=ToolStripItemDisplayStyle.ImageAndText;styles.TextImageRelation=TextImageRelation.ImageAboveText;styles.Image=Glyph(10);styles.AutoSize=false;styles.Size=new Size(100,56);menu.Items.Add(styles);
        // n captures its own copy of the loop index for each theme entry, for the same reason as k
        // above.
        for(int i=0;i<Theme.All.Length;i++){int n=i;styles.DropDownItems.Add(Theme.All[i].Name,null,(_,_)=>ApplyStyle(n));}
        // WinForms docks controls from the last added to the first. Title and menu therefore claim
        // the top edge and status the bottom, and the Canvas, added first, fills what is left.
        status.Dock=DockStyle.Bottom;status.Height=36;status.Padding=new Padding(12,8,8,0);status.AutoEllipsis=true;Canvas.Dock=DockStyle.Fill;Canvas.Changed=RefreshInfo;Controls.Add(Canvas);Controls.Add(status);Controls.Add(menu);Controls.Add(title);AllowDrop=true;
        DragEnter+=(_,e)=>{if(e.Data!=null&&e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect=DragDropEffects.Copy;};
        // Only the first dropped file is opened.
        DragDrop+=(_,e)=>{if(e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length>0)LoadPath(files[0]);};
        KeyPreview=true;
        styles.DropDownItems.Add(SolreNia.WindowAppearance.OpacityMenu(this,"BeltaRel",testing));
        // The chosen style is applied again once the window handle exists, using the index the
        // constructor already stored.
        HandleCreated+=(_,__)=>ApplyStyle(currentStyle);
        // Closing is refused during a capture. During background removal it requests cancellation
        // but still refuses, so the user has to close again after removal ends. Otherwise, unsaved
        // edits go through CanLeave.
        FormClosing+=(_,e)=>{ if(captureBusy){e.Cancel=true;return;} if(removing){removeCancel!.Cancel();e.Cancel=true;return;} if(!CanLeave())e.Cancel=true; };
        FormClosed+=(_,__)=>
        {
            // Disposes the document and each top-level toolbar glyph. The drop-down entries were
            // added without images.
            if(Canvas.Document is not null) Canvas.Document.Dispose();
            foreach(ToolStripItem item in menu.Items) if(item.Image is not null) item.Image.Dispose();
        };
        // 5 is the style used when no file is read. If the file exists but is not a number,
        // TryParse sets saved to 0, so style 0 is used. ApplyStyle clamps any out-of-range value.
        int saved=5;
        try{if(!test&&File.Exists(stylePath))int.TryParse(File.ReadAllText(stylePath),out saved);}catch{}
        // Loading waits for Shown so that any error message appears over a visible window.
        ApplyStyle(saved);RefreshInfo();if(path!=null)Shown+=(_,__)=>LoadPath(path);
    }
    /// <summary>
    /// Runs the AI cutout out of process while the window stays responsive. The result is opened in
    /// CutoutEditor, and the document changes only if the user confirms there.
    /// </summary>
    private async Task RemoveBackground()
    {
        if(removing||Canvas.Document==null)return;var doc=Canvas.Document;
        // The product is computed as a long because, for example, 50000 × 50000 = 2,500,000,000
        // would overflow int.
        if((long)doc.Image.Width*doc.Image.Height>20_000_000){MessageBox.Show(this,"AI 배경 제거는 2천만 픽셀 이하의 사진을 사용하세요. 편집 → 크기 조정에서 비율을 유지해 줄일 수 있습니다.");return;}
        // The toolbar, canvas and drag-drop stay disabled until the finally block re-enables them.
        removing=true;removeCancel=new CancellationTokenSource();menu.Enabled=Canvas.Enabled=AllowDrop=false;
        // Each run gets its own GUID folder, so concurrent runs or leftover files cannot collide.
        string folder=Path.Combine(Path.GetTempPath(),"BeltaRelCutout",Guid.NewGuid().ToString("N")),input=Path.Combine(folder,"input.png"),output=Path.Combine(folder,"result.png"),error=Path.Combine(folder,"error.txt");Form? wait=null;
        try
        {
            Directory.CreateDirectory(folder);
            // The wait form is modeless and has no control box, so the stop button is its only way
            // to cancel. Cancelling only signals the token; the worker loop below reacts to it.
            wait=new Form{Text="AI 배경 제거",ClientSize=new Size(400,130),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ControlBox=false,Font=Font};wait.Controls.Add(new Label{Text="PC에서 배경을 분석하고 있습니다.\n사진은 외부 서버로 전송되지 않습니다.",Dock=DockStyle.Top,Height=70,Padding=new Padding(16)});var stop=new Button{Text="취소",Left=280,Top=82,Width=90};stop.Click+=(_,__)=>{removeCancel.Cancel();stop.Enabled=false;stop.Text="취소 중";};wait.Controls.Add(stop);wait.Show(this);
            // Polls the child every 100 ms. On cancellation or after 180 s it kills the child and
            // waits for it to exit, then throws OperationCanceledException when cancelled,
            // otherwise a timeout message. A non-zero exit code or missing result reports the
            // child's error.txt if one exists.
            doc.Image.Save(input,ImageFormat.Png);var token=removeCancel.Token;await Task.Run(()=>{using var p=new Process{StartInfo=new ProcessStartInfo(Application.ExecutablePath,"--remove-background "+Quote(input)+" "+Quote(output)+" "+Quote(error)){UseShellExecute=false,CreateNoWindow=true}};p.Start();var timer=Stopwatch.StartNew();while(!p.WaitForExit(100)){if(token.IsCancellationRequested||timer.Elapsed.TotalSeconds>180){try{p.Kill();}catch{}p.WaitForExit();token.ThrowIfCancellationRequested();throw new Exception("AI 분석 시간이 3분을 초과했습니다. 더 작은 사진으로 다시 시도하세요.");}}token.ThrowIfCancellationRequested();if(p.ExitCode!=0||!File.Exists(output))throw new Exception(File.Exists(error)?File.ReadAllText(error):"AI 실행에 실패했습니다. 설치파일로 다시 설치해 주세요.");});
            // The wait form is closed before the modal editor opens. The loaded cutout is disposed
            // when this block ends, and Export supplies the new bitmap.
            wait.Close();wait.Dispose();wait=null;using var cut=Engine.Load(output);using var editor=new CutoutEditor(doc.Image,cut);if(editor.ShowDialog(this)==DialogResult.OK){doc.Replace(editor.Export());Canvas.Fit();}
        }
        catch(OperationCanceledException){}catch(Exception e){MessageBox.Show(this,e.Message,"배경 제거");}
        finally
        {
            // Always restores the UI and clears the flags. The temp folder is deleted recursively,
            // and failures to delete are ignored.
            wait?.Close();wait?.Dispose();removeCancel.Dispose();removeCancel=null;removing=false;menu.Enabled=Canvas.Enabled=AllowDrop=true;try{if(Directory.Exists(folder))Directory.Delete(folder,true);}catch{}RefreshInfo();
        }
    }
    /// <summary>
    /// Wraps a path in double quotes so that paths with spaces stay a single command-line argument.
    /// </summary>
    private static string Quote(string s)=>"\""+s+"\"";
    /// <summary>
    /// Draws a 28×28 toolbar icon. Kinds 2 and 6 draw a left chevron, 3 and 7 a right chevron, 5
    /// the first sticker, 8 three rectangles and 4 a diagonal stroke. Every other kind falls
    /// through to the framed picture with a small circle.
    /// </summary>
    private static Bitmap Glyph(int kind)
    {
        var bitmap=new Bitmap(28,28);using var g=Graphics.FromImage(bitmap);using var pen=new Pen(Color.FromArgb(45,95,160),2F);g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if(kind==2||kind==3||kind==6||kind==7){bool left=kind==2||kind==6;g.DrawLines(pen,new[]{new Point(left?18:10,5),new Point(left?8:20,14),new Point(left?18:10,23)});}
        else if(kind==5)ImageDocument.DrawSticker(g,0,new RectangleF(3,3,22,22));
        else if(kind==8){g.DrawRectangle(pen,4,3,20,22);g.DrawRectangle(pen,8,4,12,7);g.DrawRectangle(pen,8,16,12,9);}
        else if(kind==4){g.DrawLine(pen,5,23,23,5);g.DrawLine(pen,5,23,10,21);g.DrawLine(pen,5,23,7,18);}
        else{g.DrawRectangle(pen,3,5,22,18);g.DrawLine(pen,5,21,11,13);g.DrawLine(pen,11,13,16,18);g.DrawEllipse(pen,18,8,3,3);}
        return bitmap;
    }
    /// <summary>
    /// Every group button has the same fixed 78×56 size, with the icon above the text.
    /// </summary>
    private ToolStripDropDownButton Group(string name,int icon){var group=new ToolStripDropDownButton(name,Glyph(icon)){AutoSize=false,Size=new Size(78,56),TextImageRelation=TextImageRelation.ImageAboveText};menu.Items.Add(group);return group;}
    private void Command(string name,int icon,Action action){var item=new ToolStripButton(name,Glyph(icon)){AutoSize=false,Size=new Size(78,56),TextImageRelation=TextImageRelation.ImageAboveText};item.Click+=(_,__)=>Guard(action);menu.Items.Add(item);}
    /// <summary>
    /// An async lambda passed here becomes async void, so Guard only catches errors raised before
    /// its first await. RemoveBackground handles its own errors for that reason.
    /// </summary>
    private void Item(ToolStripDropDownButton group,string label,Action action)=>group.DropDownItems.Add(label,null,(_,__)=>Guard(action));
    /// <summary>
    /// RefreshInfo runs only after the action succeeds. Any exception is shown as an information
    /// message instead of ending the program.
    /// </summary>
    private void Guard(Action action){try{action();RefreshInfo();}catch(Exception e){MessageBox.Show(this,e.Message,"작업 안내",MessageBoxButtons.OK,MessageBoxIcon.Information);}}

    /// <summary>
    /// Clamps the index before use: with six themes, 9 becomes 5 and -1 becomes 0. Controls tagged
    /// "brinozo.chrome" keep their own colours.
    /// </summary>
    internal void ApplyStyle(int index)
    {
        index=Math.Max(0,Math.Min(Theme.All.Length-1,index));var style=Theme.All[index];currentStyle=index;SolreNia.WindowAppearance.Frame(this,style.Border,style.Caption,style.CaptionText);
        BackColor=style.Background;ForeColor=style.Text;
        foreach(Control control in Controls) if(!ReferenceEquals(control,Canvas)&&!Equals(control.Tag,"brinozo.chrome")){control.BackColor=style.Surface;control.ForeColor=style.Text;}
        menu.BackColor=style.Surface;menu.ForeColor=style.Text;foreach(ToolStripItem item in menu.Items){item.ForeColor=style.Text;if(item is ToolStripDropDownItem dropDown){dropDown.DropDown.BackColor=style.Surface;dropDown.DropDown.ForeColor=style.Text;}}
        // The "블랙 심플" theme gets a fixed light-grey canvas instead of its background colour.
        styles.Text=style.Name;Canvas.BackColor=style.Name=="블랙 심플"?ColorTranslator.FromHtml("#E6E8EB"):style.Background;Canvas.ForeColor=style.Text;
        status.BackColor=style.Background;Canvas.Invalidate();
        // The index is saved on every call, except in test mode, and write errors are ignored.
        if(!testing)try{Directory.CreateDirectory(Path.GetDirectoryName(stylePath)!);File.WriteAllText(stylePath,index.ToString());}catch{}
    }
    /// <summary>
    /// The extension is compared in lower case, so ".PNG" is accepted too.
    /// </summary>
    private static bool Supported(string path)=>new[]{".jpg",".jpeg",".png",".bmp",".webp"}.Contains(Path.GetExtension(path).ToLowerInvariant());
    private bool CanLeave()
    {
        if(Canvas.Document==null||!Canvas.Document.Dirty)return true;var result=MessageBox.Show(this,"편집 내용을 저장할까요?","저장 확인",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);
        // Yes continues only if Save actually wrote a file; cancelling the save dialog keeps the
        // current document. No discards the edits, and Cancel keeps them.
        return result==DialogResult.No||(result==DialogResult.Yes&&Save());
    }
    internal bool LoadPath(string path)
    {
        if(captureBusy||removing)return false;
        if(!CanLeave())return false;
        try
        {
            // The new document is built before the old one is disposed, so an unreadable file
            // leaves the current image untouched.
            path=Path.GetFullPath(path);var next=new ImageDocument(Engine.Load(path));
            if(Canvas.Document!=null)Canvas.Document.Dispose();
            Canvas.Document=next;currentPath=path;
            // If the folder cannot be listed, navigation falls back to the single opened file.
            try{siblings=Directory.EnumerateFiles(Path.GetDirectoryName(path)!).Where(Supported).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToArray();}catch{siblings=new[]{path};}
            Canvas.Cancel();Canvas.Fit();RefreshInfo();return true;
        }
        catch(Exception e){if(testing)throw;MessageBox.Show(this,e.Message,"이미지 열기");return false;}
    }
    private void OpenDialog(){using var dialog=new OpenFileDialog{Filter="이미지|*.jpg;*.jpeg;*.png;*.bmp;*.webp"};if(dialog.ShowDialog(this)==DialogResult.OK)LoadPath(dialog.FileName);}
    private void Navigate(int delta)
    {
        // There is no wrap-around at either end. If currentPath is no longer in the list,
        // FindIndex returns -1: +1 then opens the first file (index 0), while -1 gives -2 and does
        // nothing.
        if(currentPath==null||siblings.Length==0)return;int index=Array.FindIndex(siblings,p=>string.Equals(p,currentPath,StringComparison.OrdinalIgnoreCase));int next=index+delta;if(next>=0&&next<siblings.Length)LoadPath(siblings[next]);
    }
    /// <summary>
    /// Cancelling first drops any half-finished drag from the previous tool.
    /// </summary>
    private void SetTool(ViewerTool tool){if(Canvas.Document==null)return;Canvas.Cancel();Canvas.Tool=tool;RefreshInfo();}
    /// <summary>
    /// Does nothing without a document. Otherwise it refits the view after every action, because
    /// rotations and resizes change the image size.
    /// </summary>
    private void Change(Action<ImageDocument> action){if(Canvas.Document==null)return;Canvas.Cancel();action(Canvas.Document);Canvas.Fit();RefreshInfo();}
    private void RefreshInfo()
    {
        var d=Canvas.Document;
        // The title gains the file name when there is a path, and a trailing "*" when edits are
        // unsaved.
        Text="세움 이미지툴 v1.3.5"+(currentPath==null?"":" · "+Path.GetFileName(currentPath))+(d!=null&&d.Dirty?" *":"");
        status.Text=d==null?"Ctrl+O 열기 · 이미지를 끌어 놓으세요 · 상단 일괄 작업에서 쇼핑몰 규격 변환"
            :$"{d.Image.Width} × {d.Image.Height} px · 보기 {Canvas.ScaleFactor*100:0}% · {(Canvas.Tool==ViewerTool.Move?"휠: 확대/축소 · 드래그: 이동":Canvas.Tool==ViewerTool.Text?"이미지를 클릭해 텍스트 배치":Canvas.Tool==ViewerTool.Sticker?"이미지를 클릭해 이모티콘 배치":"영역을 드래그하세요 · Esc 취소")} · {(d.Dirty?"편집됨 · 저장 필요":currentPath!=null&&Path.GetExtension(currentPath).Equals(".webp",StringComparison.OrdinalIgnoreCase)?"WebP · 첫 프레임 편집 · PNG/JPG로 저장":"저장된 이미지")}";
        Canvas.Invalidate();
    }
    /// <summary>
    /// Only stores the text, size and colour in the canvas and switches to the Text tool; placing
    /// the text is left to the canvas. Text that is empty or whitespace is ignored.
    /// </summary>
    private void TextInput(){if(Canvas.Document==null)return;using var d=Dialog("텍스트 넣기",380,220);var text=new TextBox{Left=20,Top=20,Width=330,Text=Canvas.InsertText};var size=Number(d,"글자 크기(px)",20,64,8,500,(decimal)Canvas.TextSize);var ink=new Button{Left=220,Top=63,Width=130,Text="글자 색상"};ink.Click+=(_,__)=>{using var color=new ColorDialog{Color=Canvas.Ink};if(color.ShowDialog(d)==DialogResult.OK)Canvas.Ink=color.Color;};d.Controls.Add(text);d.Controls.Add(ink);if(d.ShowDialog(this)==DialogResult.OK&&!string.IsNullOrWhiteSpace(text.Text)){Canvas.InsertText=text.Text;Canvas.TextSize=(float)size.Value;SetTool(ViewerTool.Text);}}
    /// <summary>
    /// The chosen sticker kind and size are kept in the canvas and applied when the image is
    /// clicked.
    /// </summary>
    private void Sticker(int kind){if(Canvas.Document==null)return;using var d=Dialog("이모티콘 크기",320,170);var size=Number(d,"크기(px)",20,25,16,2000,(decimal)Canvas.StickerSize);if(d.ShowDialog(this)==DialogResult.OK){Canvas.StickerKind=kind;Canvas.StickerSize=(float)size.Value;SetTool(ViewerTool.Sticker);}}
    /// <summary>
    /// The updating flag stops the two ValueChanged handlers from triggering each other. Example:
    /// for a 4000×3000 image, setting the width to 1200 sets the height to round(1200*3000/4000) =
    /// 900, clamped to the range 1 to 30000.
    /// </summary>
    private void ResizeImage(){if(Canvas.Document==null)return;using var d=Dialog("크기 조정",380,240);var before=Canvas.Document.Image.Size;var w=Number(d,"가로(px)",20,24,1,30000,before.Width);var h=Number(d,"세로(px)",20,70,1,30000,before.Height);var aspect=new CheckBox{Left=20,Top=115,Width=300,Text="원본 종횡비 유지",Checked=true};d.Controls.Add(aspect);bool updating=false;w.ValueChanged+=(_,__)=>{if(!updating&&aspect.Checked){updating=true;h.Value=Math.Max(1,Math.Min(30000,Math.Round(w.Value*before.Height/before.Width)));updating=false;}};h.ValueChanged+=(_,__)=>{if(!updating&&aspect.Checked){updating=true;w.Value=Math.Max(1,Math.Min(30000,Math.Round(h.Value*before.Width/before.Height)));updating=false;}};if(d.ShowDialog(this)==DialogResult.OK)Change(doc=>doc.ResizeImage((int)w.Value,(int)h.Value));}
    /// <summary>
    /// OK and Cancel are placed relative to the dialog's size. AcceptButton and CancelButton make
    /// Enter and Esc close it with the matching result.
    /// </summary>
    internal static Form Dialog(string title,int w,int h){var d=new Form{Text=title,ClientSize=new Size(w,h),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Font=new Font("맑은 고딕",10F)};var ok=new Button{Text="확인",DialogResult=DialogResult.OK,Left=w-190,Top=h-48,Width=80,Height=30};var cancel=new Button{Text="취소",DialogResult=DialogResult.Cancel,Left=w-100,Top=h-48,Width=80,Height=30};d.Controls.Add(ok);d.Controls.Add(cancel);d.AcceptButton=ok;d.CancelButton=cancel;return d;}
    /// <summary>
    /// NumericUpDown throws ArgumentOutOfRangeException if value lies outside min to max, so
    /// callers must pass a value in range.
    /// </summary>
    internal static NumericUpDown Number(Form d,string label,int x,int y,int min,int max,decimal value){d.Controls.Add(new Label{Text=label,Left=x,Top=y+4,Width=110});var n=new NumericUpDown{Left=x+115,Top=y,Width=90,Minimum=min,Maximum=max,Value=value};d.Controls.Add(n);return n;}
    private bool Save()
    {
        if(Canvas.Document==null)return false;
        // Every save goes through Save As. With no currentPath, GetFileNameWithoutExtension
        // returns null and the suggested name becomes just "_편집.png".
        using var dialog=new SaveFileDialog{Filter="PNG 이미지|*.png|JPG 이미지|*.jpg",FileName=Path.GetFileNameWithoutExtension(currentPath)+"_편집.png",OverwritePrompt=true};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return false;
        // .jpeg also counts as JPG. Any other extension throws, and the message is shown by the
        // catch below.
        try{bool jpg=Path.GetExtension(dialog.FileName).Equals(".jpg",StringComparison.OrdinalIgnoreCase)||Path.GetExtension(dialog.FileName).Equals(".jpeg",StringComparison.OrdinalIgnoreCase);if(!jpg&&!Path.GetExtension(dialog.FileName).Equals(".png",StringComparison.OrdinalIgnoreCase))throw new Exception("PNG 또는 JPG 확장자로 저장하세요.");Canvas.Document.Save(dialog.FileName,jpg);RefreshInfo();return true;}
        catch(Exception e){MessageBox.Show(this,e.Message,"저장 실패");return false;}
    }
    /// <summary>
    /// This is an async void event handler. The finally block re-enables the UI even if the capture
    /// throws.
    /// </summary>
    private async void CaptureNew(bool scroll)
    {
        if(captureBusy||removing||!CanLeave())return;captureBusy=true;menu.Enabled=false;Canvas.Enabled=false;AllowDrop=false;
        // The capture is copied into a new Bitmap because the returned image is disposed by the
        // using statement.
        // A scroll capture is already a bitmap of its own, so it is installed as it is, and its note
        // says why the scrolling stopped.
        try{if(scroll){var result=await SolreNia.CaptureJoin.Scroll(this);if(result!=null){InstallCapture(result.Image);status.Text=result.Note;}}
            else{using var image=await SolreNia.CaptureJoin.Region(this);if(image!=null)InstallCapture(new Bitmap(image));}}
        catch(Exception e){MessageBox.Show(this,e.Message,"캡쳐 실패");}
        finally{captureBusy=false;menu.Enabled=true;Canvas.Enabled=true;AllowDrop=true;}
    }
    private void InstallCapture(Bitmap image)
    {
        // A capture either replaces the current bitmap or becomes the first document.
        if(Canvas.Document!=null)Canvas.Document.Replace(image);else Canvas.Document=new ImageDocument(image);
        // Clearing the path makes the next save ask for a name and turns off folder navigation.
        Canvas.Document.MarkEdited();currentPath=null;siblings=Array.Empty<string>();Canvas.Cancel();Canvas.Fit();RefreshInfo();
    }
    private void JoinCaptures()
    {
        // The join window starts from the current image, or from nothing when there is no
        // document.
        if(captureBusy||removing)return;using var join=new SolreNia.CaptureJoinWindow(Canvas.Document?.Image);
        // Result is cleared once the document holds that bitmap, so the join window no longer
        // refers to it.
        if(join.ShowDialog(this)==DialogResult.OK&&join.Result!=null){InstallCapture(join.Result);join.Result=null;}
    }
    /// <summary>
    /// Clipboard access fails while another program holds the clipboard; that case gets a retry
    /// message.
    /// </summary>
    private void Copy(){if(Canvas.Document==null)return;try{Clipboard.SetImage(Canvas.Document.Image);status.Text="이미지가 복사되었습니다.";}catch{MessageBox.Show(this,"클립보드가 사용 중입니다. 다시 시도하세요.");}}
    private void FullScreen()
    {
        // WindowState is set to Normal before Bounds because a maximized window does not take new
        // bounds.
        if(!fullscreen){normalBounds=Bounds;normalState=WindowState;WindowState=FormWindowState.Normal;SetFullScreenChrome(true);Bounds=Screen.FromControl(this).Bounds;}
        else{SetFullScreenChrome(false);Bounds=normalBounds;WindowState=normalState;}
        fullscreen=!fullscreen;
    }
    /// <summary>
    /// Every key is swallowed while a capture or removal runs. Ctrl+S and Ctrl+Shift+S both open
    /// Save As, and the arrow keys navigate instead of reaching other controls.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg,Keys keys)
    {
        if(captureBusy||removing)return true;
        if(keys==(Keys.O|Keys.Control)){OpenDialog();return true;}
        if(keys==(Keys.S|Keys.Control|Keys.Shift)||keys==(Keys.S|Keys.Control)){Save();return true;}
        if(keys==(Keys.Z|Keys.Control)){Change(d=>d.Undo());return true;}
        if(keys==(Keys.Y|Keys.Control)){Change(d=>d.Redo());return true;}
        if(keys==Keys.F11){FullScreen();return true;}
        // Esc first leaves full screen; only when not in full screen does it switch back to the
        // Move tool.
        if(keys==Keys.Escape){if(fullscreen)FullScreen();else SetTool(ViewerTool.Move);return true;}
        if(keys==Keys.Left){Navigate(-1);return true;}if(keys==Keys.Right){Navigate(1);return true;}
        return base.ProcessCmdKey(ref msg,keys);
    }
}
