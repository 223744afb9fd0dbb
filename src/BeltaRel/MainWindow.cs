/*
 * Collects up to 200 image files into a list that is mirrored row for row in a grid, converts each
 * one through Engine into a per-session temporary folder, and copies the finished files into a new
 * timestamped folder on save. The settings controls are read through Options only when a batch
 * starts. Changing a size, fit or format setting calls InvalidateResults, which deletes stale
 * outputs, and the naming controls call RebuildNames. The cancellation field also serves as the
 * busy flag: SetBusy(true) creates it before an add or convert loop, and the matching finally
 * block clears it. The initializing flag silences the change handlers while several settings are
 * being set together.
 */
using System; using System.Diagnostics;
using System.Collections.Generic; using System.Windows.Forms; using System.Drawing;
using System.IO; using System.Linq; using System.Threading; using System.Threading.Tasks;
namespace BeltaRel {
 sealed class MainWindow : SolreNia.SlimForm {
  /// <summary>
  /// entries and the grid rows stay in the same order; each Entry keeps its Row, and each row's Tag
  /// points back to its Entry.
  /// </summary>
  readonly List<Entry> entries=new List<Entry>(); readonly DataGridView grid=new DataGridView();readonly PictureBox preview=new PictureBox();
  readonly ChoiceButton presets=new ChoiceButton(),fit=new ChoiceButton(),format=new ChoiceButton();readonly ComboBox prefix=new ComboBox();
  readonly NumericUpDown width=new NumericUpDown(),height=new NumericUpDown(),quality=new NumericUpDown(),limit=new NumericUpDown(),start=new NumericUpDown(),digits=new NumericUpDown();
  /// <summary>
  /// mutable holds every control that SetBusy disables while work runs; the cancel button is
  /// deliberately left out.
  /// </summary>
  readonly Label guidance=new Label(),status=new Label(),previewInfo=new Label();readonly ProgressBar progress=new ProgressBar();readonly List<Control> mutable=new List<Control>();
  /// <summary>
  /// A non-null cancellation means an add or convert is in progress. session is a fresh temp folder
  /// per window, and StylePath is where the chosen theme index is kept between runs.
  /// </summary>
  readonly Button cancel=new Button(),save=new Button();readonly ContextMenuStrip styleMenu=new ContextMenuStrip();readonly Button styleButton=new Button();CancellationTokenSource cancellation;bool initializing=true,closePending;readonly string session=Path.Combine(Path.GetTempPath(),"BeltaRel",Guid.NewGuid().ToString("N"));string savedFolder;readonly bool testing;int styleIndex;string StylePath{get {return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BeltaRel","style.txt");}}
  /// <summary>
  /// The session folder is created up front so conversions can write into it without checking
  /// again.
  /// </summary>
  public MainWindow(bool test=false){testing=test;Text="belmetor 이미지툴 · BELTAREL TOOL v1.3.5";ClientSize=new Size(1160,760);MinimumSize=new Size(1000,740);StartPosition=FormStartPosition.CenterScreen;Font=new Font("맑은 고딕",9);Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);AllowDrop=true;Directory.CreateDirectory(session);
   Panel top=new Panel{Dock=DockStyle.Top,Height=90,Padding=new Padding(22,8,12,8),Tag="surface"};
   top.Controls.Add(new Label{Text="belmetor 이미지툴",Font=new Font(Font.FontFamily,20,FontStyle.Bold),Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Tag="accent"});top.Controls.Add(new PromoPanel{Width=350});var actions=Row(48);
   // Each AddButton call also registers the button in mutable, so all of these are disabled while
   // busy.
   AddButton(actions,"＋ 이미지 추가",AddFiles,104,false);AddButton(actions,"폴더 추가",AddFolder,104,false);AddButton(actions,"선택 제거",Remove,104,false);AddButton(actions,"↑ 순서",() => MoveEntry(-1),104,false);AddButton(actions,"↓ 순서",() => MoveEntry(1),104,false);AddButton(actions,"규격 안내",ShowGuide,104,false);
   // The viewer gets the first selected entry's original path, or null when nothing is selected.
   AddButton(actions,"보기·편집",() => { Entry selected=grid.SelectedRows.Count>0?(Entry)grid.SelectedRows[0].Tag:null;new ViewerWindow(selected==null?null:selected.Path,false).Show(this); },104,false);
   var settingsPane=new Panel{Dock=DockStyle.Top,Height=152,Padding=new Padding(14,0,14,0),Tag="surface"};
   var view=Row(44);presets.Width=355;presets.Items.AddRange(Preset.All);view.Controls.Add(presets);Combo(fit,new[]{"흰 여백으로 맞춤","가운데 채우기 / 자르기"},200);view.Controls.Add(fit);Combo(format,new[]{"JPG","PNG"},80);view.Controls.Add(format);
   // The size limit runs from 0.5 to 20 MB in 0.25 steps; height may be 0, which is passed through
   // to Engine unchanged.
   var size=Row(40);Number(width,1,10000,1000,78);Number(height,0,30000,1000,78);Number(quality,20,100,90,58);Number(limit,.5M,20,2,75);limit.DecimalPlaces=2;limit.Increment=.25M;Field(size,"가로",width);Field(size,"세로",height);Field(size,"JPG 품질",quality);Field(size,"목표 용량(MB)",limit);
   guidance.Dock=DockStyle.Bottom;guidance.Height=56;guidance.Padding=new Padding(12,3,0,0);settingsPane.Controls.Add(size);settingsPane.Controls.Add(view);settingsPane.Controls.Add(guidance);
   var naming=Row(48);naming.Tag="surface";prefix.Items.AddRange(new object[]{"main","sub","detail","image"});prefix.Text="main";prefix.Width=100;Number(start,1,999999,1,70);Number(digits,1,6,2,48);Field(naming,"파일명 앞부분",prefix);Field(naming,"시작 번호",start);Field(naming,"자리수",digits);AddButton(naming,"선택에 적용",() => ApplyNames(false),105,false);AddButton(naming,"전체에 적용",() => ApplyNames(true),105,false);
   Panel bottom=new Panel{Dock=DockStyle.Bottom,Height=102,Padding=new Padding(14,4,14,8)};
   var commands=Row(44);commands.Dock=DockStyle.Top;
   AddButton(commands,"미리보기 / 변환",ConvertAll,150,true);
   // save is built by hand rather than through AddButton so that UpdateButtons can enable it only
   // when results exist.
   save.Text="변환 결과 모두 저장";save.Width=155;save.Height=32;save.FlatStyle=FlatStyle.Flat;save.Click+=(s,e) => SaveAll();commands.Controls.Add(save);mutable.Add(save);
   // Cancel only signals the token; the running loop notices it at its next check and unwinds
   // through SetBusy(false).
   cancel.Text="취소";cancel.Width=72;cancel.Height=32;cancel.FlatStyle=FlatStyle.Flat;cancel.Enabled=false;cancel.Click+=(s,e) => { if(cancellation!=null)cancellation.Cancel(); };commands.Controls.Add(cancel);
   AddButton(commands,"결과 폴더",() => { if(savedFolder!=null)OpenUrl(savedFolder); },100,false);
   styleButton.Width=118;styleButton.Height=32;styleButton.FlatStyle=FlatStyle.Flat;styleButton.Click+=(s,e) => styleMenu.Show(styleButton,new Point(0,styleButton.Height));commands.Controls.Add(styleButton);
   // index is copied per iteration so that each menu item applies its own theme; capturing i
   // directly would give every handler the final loop value.
   for(int i=0;i<Theme.All.Length;i++) {int index=i;styleMenu.Items.Add(Theme.All[i].Name,null,(s,e)=>ApplyStyle(index));}
   styleMenu.Items.Add(SolreNia.WindowAppearance.OpacityMenu(this,"BeltaRel",testing,null));
   // Reapplies the current theme once the window handle exists, so the frame colors are set again
   // at that point.
   HandleCreated+=(s,e) => ApplyStyle(styleIndex);
   status.Text="이미지를 추가하세요 · JPG / PNG / BMP · 원본은 그대로 보존합니다";status.Dock=DockStyle.Fill;status.AutoEllipsis=true;status.Padding=new Padding(10,7,0,0);progress.Dock=DockStyle.Bottom;progress.Height=5;
   bottom.Controls.Add(status);bottom.Controls.Add(commands);bottom.Controls.Add(progress);
   TableLayoutPanel main=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(14,8,14,8)};main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,68));main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,32));
   grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.AllowUserToResizeRows=false;grid.RowHeadersVisible=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=true;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;grid.BorderStyle=BorderStyle.None;grid.BackgroundColor=Color.White;
   // The seven columns match, in order, the values that UpdateRow writes; column 6 holds the state
   // text and repeats it as a tooltip.
   string[] names={"원본 이름","원본 크기","원본 용량","저장 이름","결과 크기","결과 용량","상태"};int[] widths={155,92,85,120,90,85,180};for(int p=0;p<names.Length;p++){int c=grid.Columns.Add("col"+p,names[p]);grid.Columns[c].Width=widths[p];grid.Columns[c].SortMode=DataGridViewColumnSortMode.NotSortable;}
   grid.SelectionChanged+=(s,e)=>ShowPreview();main.Controls.Add(grid,0,0);Panel right=new Panel{Dock=DockStyle.Fill,Padding=new Padding(12,0,0,0)};
   preview.Dock=DockStyle.Fill;preview.SizeMode=PictureBoxSizeMode.Zoom;previewInfo.Dock=DockStyle.Bottom;previewInfo.Height=65;previewInfo.Text="선택 이미지 미리보기\n변환 후 실제 용량을 확인할 수 있습니다.";right.Controls.Add(preview);right.Controls.Add(previewInfo);main.Controls.Add(right,1,0);
   // Docked controls are laid out from the last added to the first: top ends up highest, and main,
   // which was added first, fills the space that remains.
   Controls.Add(main);Controls.Add(bottom);Controls.Add(naming);Controls.Add(settingsPane);Controls.Add(actions);Controls.Add(top);mutable.AddRange(new Control[]{presets,fit,format,width,height,quality,limit,prefix,start,digits,grid});
   // The format setting both invalidates results and renames entries, because it changes the file
   // extension; start and digits only rename.
   presets.SelectedIndexChanged+=(s,e)=>SelectPreset();fit.SelectedIndexChanged+=(s,e)=>InvalidateResults();format.SelectedIndexChanged+=(s,e)=>{InvalidateResults();RebuildNames();};foreach(NumericUpDown n in new[]{width,height,quality,limit})n.ValueChanged+=(s,e)=>InvalidateResults();start.ValueChanged+=(s,e)=>RebuildNames();digits.ValueChanged+=(s,e)=>RebuildNames();
   // Drops are refused while an add or convert is running.
   DragEnter+=(sender,e)=>{if(cancellation==null&&e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect=DragDropEffects.Copy;};
   DragDrop+=async(sender,e)=>{if(cancellation==null)await AddPaths((string[])e.Data.GetData(DataFormats.FileDrop));};
   // Closing during work is postponed: the run is cancelled, and SetBusy(false) calls Close again
   // once closePending is set.
   FormClosing+=(sender,e)=>{if(cancellation!=null){e.Cancel=true;closePending=true;cancellation.Cancel();}};
   // Removes the whole session folder with every temporary result; a failed delete is ignored.
   FormClosed+=(s,e)=>{if(preview.Image!=null)preview.Image.Dispose();styleMenu.Dispose();try{Directory.Delete(session,true);}catch{}};
   // If the style file is missing or unreadable, saved stays 5. If its text does not parse,
   // TryParse sets it to 0. ApplyStyle then clamps the value into the theme range.
   presets.SelectedIndex=0;initializing=false;SelectPreset();int saved=5;if(!testing){try{int.TryParse(File.ReadAllText(StylePath),out saved);}catch{}}ApplyStyle(saved);UpdateButtons();
  }
  FlowLayoutPanel Row(int h){return new FlowLayoutPanel{Dock=DockStyle.Top,Height=h,Padding=new Padding(10,6,0,0),WrapContents=false};}
  void AddButton(Control parent,string text,Action action,int w=104,bool primary=false){Button b=new Button{Text=text,Width=w,Height=32,FlatStyle=FlatStyle.Flat,Tag=primary?"primary":"",Cursor=Cursors.Hand};b.Click+=(s,e)=>action();parent.Controls.Add(b);mutable.Add(b);}
  static void Combo(ChoiceButton c,string[] values,int w){c.Items.AddRange(values);c.SelectedIndex=0;c.Width=w;}
  static void Number(NumericUpDown n,decimal min,decimal max,decimal value,int w){n.Minimum=min;n.Maximum=max;n.Value=value;n.Width=w;}
  static void Field(Control panel,string text,Control control){panel.Controls.Add(new Label{Text=text,AutoSize=true,Margin=new Padding(6,6,5,0)});panel.Controls.Add(control);}
  static void OpenUrl(string url){try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(ex.Message,"열기 실패");}}
  /// <summary>
  /// The index is clamped into range; with four themes a stored 9 becomes 3. Outside test mode the
  /// clamped value is written back to StylePath, and write errors are ignored.
  /// </summary>
  void ApplyStyle(int index){styleIndex=Math.Max(0,Math.Min(Theme.All.Length-1,index));Theme t=Theme.All[styleIndex];SolreNia.WindowAppearance.Frame(this,t.Border,t.Caption,t.CaptionText);
   BackColor=t.Background;PaintControls(this,t);grid.BackgroundColor=t.Surface;grid.DefaultCellStyle.BackColor=t.Surface;grid.DefaultCellStyle.ForeColor=t.Text;grid.DefaultCellStyle.SelectionBackColor=t.Accent;grid.DefaultCellStyle.SelectionForeColor=Color.White;styleButton.Text=t.Name+" ▾";
   if(!testing){try{Directory.CreateDirectory(Path.GetDirectoryName(StylePath));File.WriteAllText(StylePath,styleIndex.ToString());}catch{}}}
  /// <summary>
  /// Controls tagged "brinozo.chrome" and everything inside them keep their own colors.
  /// </summary>
  void PaintControls(Control p,Theme t){foreach(Control c in p.Controls){if(object.Equals(c.Tag,"brinozo.chrome"))continue;c.BackColor=object.Equals(c.Tag,"surface")||c is TextBox||c is ComboBox||c is NumericUpDown||c is PromoPanel?t.Surface:p.BackColor;c.ForeColor=object.Equals(c.Tag,"accent")?t.Accent:t.Text;Button b=c as Button;if(b!=null){b.BackColor=object.Equals(b.Tag,"primary")?t.Accent:t.Surface;b.ForeColor=object.Equals(b.Tag,"primary")?Color.White:t.Text;b.FlatAppearance.BorderColor=ColorTranslator.FromHtml("#D3D7DE");}PaintControls(c,t);}}
  /// <summary>
  /// initializing is raised so the value changes below do not each trigger InvalidateResults and
  /// RebuildNames; both run once at the end. Width and height are editable only for the last
  /// preset. The limit is lowered only when it exceeds a positive preset cap: a limit of 5 with a
  /// cap of 2 becomes 2.
  /// </summary>
  void SelectPreset(){Preset p=(Preset)presets.SelectedItem;if(p==null)return;initializing=true;width.Value=p.Width;height.Value=p.Height;width.Enabled=height.Enabled=presets.SelectedIndex==Preset.All.Length-1;if(p.LimitMB>0&&limit.Value>p.LimitMB)limit.Value=p.LimitMB;
   // Presets whose label contains this marker force the first format (JPG) and lock the format
   // choice.
   if(p.Label.Contains("쿠팡")) format.SelectedIndex=0;format.Enabled=!p.Label.Contains("쿠팡");guidance.Text=p.Note+"\n작은 원본 확대 시 선명도는 낮아질 수 있습니다 · 규격 확인: 2026-09-17";
   initializing=false;InvalidateResults();RebuildNames();}
  /// <summary>
  /// The limit is treated as decimal megabytes, so 2.25 becomes 2,250,000 bytes, and it is then
  /// capped by the preset's own limit when that is positive. Png and Crop both correspond to the
  /// second item of their choice lists.
  /// </summary>
  ConvertOptions Options(){Preset p=(Preset)presets.SelectedItem;long bytes=(long)(limit.Value*1000000);if(p.LimitMB>0)bytes=Math.Min(bytes,(long)(p.LimitMB*1000000));return new ConvertOptions{Width=(int)width.Value,Height=(int)height.Value,Quality=(int)quality.Value,Limit=bytes,Png=format.SelectedIndex==1,Crop=fit.SelectedIndex==1};}
  /// <summary>
  /// The preset's link is opened only when it is not empty.
  /// </summary>
  void ShowGuide(){Preset p=(Preset)presets.SelectedItem;MessageBox.Show(this,p.Note+"\n\n사진의 상품 표현·배경·금지 문구 등은 별도 심사 대상입니다. 크기 변환만으로 등록 승인을 보장하지 않습니다.\n\n860×860은 공통 요청 규격이고, 네이버 상세는 가로 860·세로 자동입니다.\n해외 eBay와 G마켓·옥션은 다른 판매 채널입니다.","규격 안내");if(p.Url.Length>0)OpenUrl(p.Url);}
  async void AddFiles(){using(OpenFileDialog d=new OpenFileDialog{Multiselect=true,Filter="이미지 (움직이는 WebP는 첫 장)|*.jpg;*.jpeg;*.png;*.bmp;*.webp"}){if(d.ShowDialog(this)==DialogResult.OK)await AddPaths(d.FileNames);}}
  /// <summary>
  /// The chosen folder is read by AddPaths without recursing into subfolders.
  /// </summary>
  async void AddFolder(){using(FolderBrowserDialog d=new FolderBrowserDialog{Description="이미지 폴더 선택 (하위 폴더 제외)"}){if(d.ShowDialog(this)==DialogResult.OK)await AddPaths(new[]{d.SelectedPath});}}
  /// <summary>
  /// Extensions are compared in lower case, so ".PNG" is accepted.
  /// </summary>
  static bool IsSupported(string p){return new[]{".jpg",".jpeg",".png",".bmp",".webp"}.Contains(Path.GetExtension(p).ToLowerInvariant());}
  /// <summary>
  /// Returns at once if another job is running. Folder contents are filtered by extension and taken
  /// 201 at a time, enough to detect that the 200 cap is exceeded. Paths given directly are not
  /// filtered and only fail later if they cannot be loaded.
  /// </summary>
  internal async Task AddPaths(string[] paths){if(cancellation!=null)return;SetBusy(true);int bad=0;bool full=false;try{var files=new List<string>();foreach(string p in paths){if(Directory.Exists(p))files.AddRange(Directory.EnumerateFiles(p).Where(IsSupported).Take(201));else files.Add(p);}
   // Cancellation is checked before each file. Paths already listed, compared case-insensitively,
   // are skipped without counting as bad. Each image is decoded on the thread pool only to read
   // its size, and any load or file error counts it as bad.
   foreach(string p in files){cancellation.Token.ThrowIfCancellationRequested();if(entries.Count>=200){full=true;break;}if(entries.Any(e=>string.Equals(e.Path,p,StringComparison.OrdinalIgnoreCase)))continue;try{Size s=await Task.Run(()=>{using(Bitmap b=Engine.Load(p))return b.Size;});Entry e=new Entry{Path=p,OriginalSize=s,OriginalBytes=new FileInfo(p).Length};entries.Add(e);e.Row=grid.Rows[grid.Rows.Add()];e.Row.Tag=e;}catch(Exception){bad++;}}
   RebuildNames();status.Text=entries.Count+"장 추가됨"+(full?" · 한 번에 최대 200장까지 추가할 수 있습니다.":"")+(bad>0?" · 지원하지 않거나 읽을 수 없는 파일 "+bad+"개 제외":"");
  }catch(OperationCanceledException){status.Text="추가를 중지했습니다.";}catch(Exception ex){status.Text=ex.Message;}finally{SetBusy(false);ShowPreview();}}
  /// <summary>
  /// Result columns show a dash until the entry has a converted file.
  /// </summary>
  void UpdateRow(Entry e){e.Row.SetValues(Path.GetFileName(e.Path),e.OriginalSize.Width+"×"+e.OriginalSize.Height,Engine.SizeText(e.OriginalBytes),e.OutputName,e.Result==null?"—":e.OutputSize.Width+"×"+e.OutputSize.Height,e.Result==null?"—":Engine.SizeText(e.OutputBytes),e.State);e.Row.Cells[6].ToolTipText=e.State;}
  /// <summary>
  /// Numbering restarts at the start value for each prefix, compared case-insensitively, and
  /// advances in list order. With start 1 and prefixes main, sub, main, the entries get numbers 1,
  /// 1 and 2.
  /// </summary>
  void RebuildNames(){if(initializing)return;Dictionary<string,int> counts=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);foreach(Entry e in entries){if(!counts.ContainsKey(e.Prefix))counts[e.Prefix]=(int)start.Value;e.OutputName=Engine.Name(e.Prefix,counts[e.Prefix]++,(int)digits.Value,format.SelectedIndex==1);UpdateRow(e);}}
  /// <summary>
  /// Engine.Name is called first only to validate the current settings; if it throws, the message
  /// is shown and no prefix is changed. The prefix that is stored is the trimmed text.
  /// </summary>
  void ApplyNames(bool all){try{Engine.Name(prefix.Text,(int)start.Value,(int)digits.Value,format.SelectedIndex==1);var selected=all?entries:entries.Where(e=>e.Row.Selected).ToList();foreach(var e in selected)e.Prefix=prefix.Text.Trim();RebuildNames();status.Text=selected.Count+"장 이름 적용 · 원본 파일명은 유지됩니다.";}catch(Exception ex){MessageBox.Show(this,ex.Message,"이름 확인");}}
  /// <summary>
  /// Removing an entry also deletes its temporary result before the list is renumbered.
  /// </summary>
  void Remove(){foreach(Entry e in entries.Where(x => x.Row.Selected).ToList()){if(e.Result!=null)File.Delete(e.Result);grid.Rows.Remove(e.Row);entries.Remove(e);}RebuildNames();UpdateButtons();ShowPreview();}
  /// <summary>
  /// Works only with exactly one selected row and moves both the list item and its grid row to the
  /// same index, so the two orders stay aligned; names are renumbered afterwards.
  /// </summary>
  void MoveEntry(int direction){if(grid.SelectedRows.Count!=1)return;Entry e=(Entry)grid.SelectedRows[0].Tag;int from=entries.IndexOf(e);int to=from+direction;if(to<0||to>=entries.Count)return;entries.RemoveAt(from);entries.Insert(to,e);grid.Rows.Remove(e.Row);grid.Rows.Insert(to,e.Row);grid.ClearSelection();e.Row.Selected=true;RebuildNames();}
  /// <summary>
  /// Does nothing during initialization or while busy. Otherwise every entry loses its result file,
  /// and delete failures are ignored.
  /// </summary>
  void InvalidateResults(){if(initializing||cancellation!=null)return;foreach(var e in entries){if(e.Result!=null)try{File.Delete(e.Result);}catch{}e.Result=null;e.OutputBytes=0;e.State="설정 변경 · 변환 필요";UpdateRow(e);}UpdateButtons();ShowPreview();}
  /// <summary>
  /// The old preview image is disposed before a new one is loaded. The loaded bitmap is copied so
  /// the original can be disposed inside the using block. The result is shown when one exists,
  /// otherwise the original file.
  /// </summary>
  void ShowPreview(){if(cancellation!=null||IsDisposed)return;Image old=preview.Image;preview.Image=null;if(old!=null)old.Dispose();if(grid.SelectedRows.Count==0)return;Entry e=grid.SelectedRows[0].Tag as Entry;if(e==null)return;try{using(Bitmap b=Engine.Load(e.Result??e.Path))preview.Image=new Bitmap(b);}catch{previewInfo.Text="미리보기를 읽을 수 없습니다.";return;}
   previewInfo.Text=e.Result==null?"원본 · "+e.OriginalSize.Width+"×"+e.OriginalSize.Height+" · "+Engine.SizeText(e.OriginalBytes):e.OutputName+"\n"+e.OutputSize.Width+"×"+e.OutputSize.Height+" · "+Engine.SizeText(e.OutputBytes)+" (실제 결과)";}
  /// <summary>
  /// async void wrapper so the button handler can start the awaitable batch.
  /// </summary>
  async void ConvertAll(){await ConvertBatch();}
  /// <summary>
  /// Old results are cleared and names rebuilt before the options are read, and those options are
  /// captured once for the whole batch.
  /// </summary>
  internal async Task ConvertBatch(){if(entries.Count==0||cancellation!=null)return;InvalidateResults();RebuildNames();var options=Options();SetBusy(true);int done=0,failed=0;
   // Each entry is converted on the thread pool and the token is checked again afterwards, so a
   // cancel during conversion writes no file. Each result gets a unique temp name. Per-entry
   // errors are stored as that entry's state, while cancellation is rethrown to stop the loop.
   // With 3 of 8 handled, progress is 3*100/8 = 37.
   try{foreach(Entry e in entries){cancellation.Token.ThrowIfCancellationRequested();status.Text="변환 중 · "+(done+failed+1)+" / "+entries.Count;try{Converted c=await Task.Run(()=>Engine.Convert(e.Path,options,cancellation.Token));cancellation.Token.ThrowIfCancellationRequested();string result=Path.Combine(session,Guid.NewGuid().ToString("N")+(options.Png?".png":".jpg"));Engine.WriteNew(result,c.Bytes);e.Result=result;e.OutputSize=c.Size;e.OutputBytes=c.Bytes.LongLength;e.State="완료";done++;}catch(OperationCanceledException){throw;}catch(Exception ex){e.State=ex.Message;failed++;}UpdateRow(e);progress.Value=(done+failed)*100/entries.Count;}
    status.Text="변환 완료 "+done+"장"+(failed>0?" · 실패 "+failed+"장 (목록에서 사유 확인)":"")+" · 저장 버튼으로 보관하세요.";
   }catch(OperationCanceledException){status.Text="변환을 중지했습니다. 완료된 결과는 저장할 수 있습니다.";}finally{SetBusy(false);ShowPreview();}}
  /// <summary>
  /// Only entries with results are exported, and their output names must be unique ignoring case,
  /// because files are copied by name into one folder.
  /// </summary>
  internal string Export(string parent){List<Entry> saved=entries.Where(e=>e.Result!=null).ToList();if(saved.Count==0)throw new InvalidOperationException("먼저 변환하세요.");if(saved.Select(e=>e.OutputName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=saved.Count)throw new InvalidOperationException("저장 이름이 겹칩니다. 이름 앞부분이나 번호를 변경하세요.");
   // A timestamp plus six hex characters names a new folder, and copies never overwrite. On any
   // failure the files copied so far and the folder are removed before the error is rethrown.
   string folder=Path.Combine(parent,"이노스이미지_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N").Substring(0,6));Directory.CreateDirectory(folder);try{foreach(Entry e in saved)File.Copy(e.Result,Path.Combine(folder,e.OutputName),false);}catch{foreach(Entry e in saved){string p=Path.Combine(folder,e.OutputName);if(File.Exists(p))File.Delete(p);}Directory.Delete(folder);throw;}return folder;}
  /// <summary>
  /// savedFolder is kept so the result-folder button can reopen it later.
  /// </summary>
  void SaveAll(){using(FolderBrowserDialog d=new FolderBrowserDialog{Description="결과를 저장할 위치 선택 · 새 하위 폴더에 저장합니다"}){if(d.ShowDialog(this)==DialogResult.OK)try{savedFolder=Export(d.SelectedPath);status.Text="저장 완료 · "+savedFolder;OpenUrl(savedFolder);}catch(Exception ex){MessageBox.Show(this,ex.Message,"저장 확인");}}}
  /// <summary>
  /// Creating or disposing the token source is what marks the window busy or idle. On becoming
  /// idle, width, height and format follow the preset rules again instead of simply being enabled,
  /// and a close postponed by FormClosing is carried out.
  /// </summary>
  void SetBusy(bool busy){if(busy)cancellation=new CancellationTokenSource();else{cancellation.Dispose();cancellation=null;}foreach(Control c in mutable)c.Enabled=!busy;cancel.Enabled=busy;if(!busy){width.Enabled=height.Enabled=presets.SelectedIndex==Preset.All.Length-1;format.Enabled=!((Preset)presets.SelectedItem).Label.Contains("쿠팡");UpdateButtons();if(closePending)Close();}}
  /// <summary>
  /// Save is enabled only when idle and at least one entry has a result.
  /// </summary>
  void UpdateButtons(){save.Enabled=cancellation==null&&entries.Any(e=>e.Result!=null);}
 }
}
