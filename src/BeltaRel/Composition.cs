using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
namespace BeltaRel
{
 /// <summary>
 /// What a .beltarel file holds. The members are public fields because XmlSerializer writes exactly
 /// these and nothing more; colours are ARGB ints and pictures PNG bytes, which it stores as base64.
 /// </summary>
 public sealed class CompositionProject
 {
  public int Width,Height,Background=Color.White.ToArgb(),Border,BorderColor=Color.Black.ToArgb();
  // The flat picture the editor started from, drawn over the background at project size. Null for
  // a project made in code on a plain background.
  public byte[]? Picture;
  // Drawn in list order, so the last layer lies on top and is also the first one a click hits.
  public List<CompositionLayer> Layers=new List<CompositionLayer>();
 }

 /// <summary>
 /// One text or picture over the base. A layer with Picture set is an image layer and its text
 /// fields are ignored. Positions are whole project pixels, so an exported image layer lands 1:1 on
 /// the pixel grid instead of being resampled across a fractional offset.
 /// </summary>
 public sealed class CompositionLayer
 {
  public string? Text;public int X,Y,Width,Height,FontSize=24,TextColor=Color.Black.ToArgb();
  public byte[]? Picture;
 }

 internal sealed class CompositionEditor:Form
 {
  static readonly XmlSerializer Serializer=new XmlSerializer(typeof(CompositionProject));
  /// <summary>
  /// The project is edited in place; the viewer passes a clone or a freshly read file, so 취소
  /// leaves nothing behind.
  /// </summary>
  public CompositionProject Project{get;}
  readonly Surface canvas;readonly Button editText,remove;readonly Dictionary<byte[],Bitmap> pictures=new Dictionary<byte[],Bitmap>();CompositionLayer? selected;

  public CompositionEditor(Bitmap picture):this(new CompositionProject{Width=picture.Width,Height=picture.Height,Background=Color.White.ToArgb(),Picture=Png(picture)}){}
  public CompositionEditor(CompositionProject project)
  {
   Project=project;
   Text="텍스트 · 이미지 합성 편집";ClientSize=new Size(1000,720);MinimumSize=new Size(760,520);StartPosition=FormStartPosition.CenterParent;Font=new Font("맑은 고딕",10);BackColor=Color.White;
   canvas=new Surface(this);
   var tools=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(12)};
   Button Tool(string text,Action click){var b=new Button{Text=text,AutoSize=true};b.Click+=(s,a)=>click();tools.Controls.Add(b);return b;}
   Tool("텍스트 추가",AddText);Tool("이미지 추가",AddPicture);editText=Tool("텍스트 수정",EditSelected);remove=Tool("삭제",()=>{if(selected==null)return;Project.Layers.Remove(selected);Choose(null);});
   Tool("배경색",()=>{using(var d=new ColorDialog{Color=Color.FromArgb(Project.Background)})if(d.ShowDialog(this)==DialogResult.OK){Project.Background=d.Color.ToArgb();canvas.Invalidate();}});
   Tool("테두리",()=>{string? none=null;decimal width=Project.Border;var color=Color.FromArgb(Project.BorderColor);if(Ask("테두리","두께(px)",ref none,ref width,0,200,ref color)){Project.Border=(int)width;Project.BorderColor=color.ToArgb();canvas.Invalidate();}});
   Tool("프로젝트 저장",SaveProject);
   var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=76,Padding=new Padding(12)};var ok=new Button{Text="적용",DialogResult=DialogResult.OK,Size=new Size(100,36)};var cancel=new Button{Text="취소",DialogResult=DialogResult.Cancel,Size=new Size(100,36)};actions.Controls.Add(ok);actions.Controls.Add(cancel);actions.Controls.Add(new Label{Text="왼쪽 드래그: 레이어 이동\n적용하면 한 장으로 합쳐집니다. 나중에 다시 고치려면 프로젝트로 저장하세요.",AutoSize=true,Margin=new Padding(14,0,0,0)});
   // The small dialogs are forms of their own, so this AcceptButton never takes Enter from them.
   CancelButton=cancel;AcceptButton=ok;Controls.Add(canvas);Controls.Add(actions);Controls.Add(tools);Choose(null);
  }

  public Bitmap Export()
  {
   var b=new Bitmap(Project.Width,Project.Height,PixelFormat.Format32bppArgb);
   try{using(var g=Graphics.FromImage(b))Render(g);}catch{b.Dispose();throw;}
   return b;
  }
  /// <summary>
  /// Draws the project in project coordinates onto whatever transform g has; Export and the canvas
  /// both use it, so the preview cannot drift from the result.
  /// </summary>
  void Render(Graphics g)
  {
   var p=Project;
   g.PixelOffsetMode=PixelOffsetMode.HighQuality;g.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;
   using(var fill=new SolidBrush(Color.FromArgb(p.Background)))g.FillRectangle(fill,0,0,p.Width,p.Height);
   if(p.Picture!=null)DrawPicture(g,Decode(p.Picture),new Rectangle(0,0,p.Width,p.Height));
   foreach(var l in p.Layers)
   {
    var box=new Rectangle(l.X,l.Y,l.Width,l.Height);
    if(l.Picture!=null)DrawPicture(g,Decode(l.Picture),box);
    else if(!string.IsNullOrEmpty(l.Text))using(var font=LayerFont(l))using(var brush=new SolidBrush(Color.FromArgb(l.TextColor)))g.DrawString(l.Text,font,brush,box);
   }
   // The border lies inside the edges over everything else, so the result keeps the project size
   // and the border covers the picture's rim instead of growing it. A border of half the shorter
   // side or more fills the whole picture.
   int w=p.Width,h=p.Height,b=Math.Max(0,Math.Min(p.Border,(Math.Min(w,h)+1)/2));
   if(b>0)using(var brush=new SolidBrush(Color.FromArgb(p.BorderColor)))g.FillRectangles(brush,new[]{new Rectangle(0,0,w,b),new Rectangle(0,h-b,w,b),new Rectangle(0,b,b,Math.Max(0,h-2*b)),new Rectangle(w-b,b,b,Math.Max(0,h-2*b))});
  }
  // TileFlipXY keeps the edge pixels from blending with the transparent outside when scaling.
  static void DrawPicture(Graphics g,Bitmap picture,Rectangle box){g.InterpolationMode=InterpolationMode.HighQualityBicubic;using(var wrap=new ImageAttributes()){wrap.SetWrapMode(WrapMode.TileFlipXY);g.DrawImage(picture,box,0,0,picture.Width,picture.Height,GraphicsUnit.Pixel,wrap);}}
  // Pixel units keep the text size in project pixels whatever DPI the bitmap or screen reports.
  static Font LayerFont(CompositionLayer l)=>new Font("맑은 고딕",Math.Max(1,l.FontSize),GraphicsUnit.Pixel);
  static byte[] Png(Image picture){using(var s=new MemoryStream()){picture.Save(s,ImageFormat.Png);return s.ToArray();}}
  /// <summary>
  /// Keyed by the array itself: pictures are only ever replaced, never changed in place, so one
  /// array always means one picture. The 32bpp copy lets GDI+ drop the stream it was read from.
  /// </summary>
  Bitmap Decode(byte[] png)
  {
   if(pictures.TryGetValue(png,out var b))return b;
   using(var s=new MemoryStream(png))using(var raw=new Bitmap(s))b=new Bitmap(raw);
   pictures[png]=b;return b;
  }

  void Choose(CompositionLayer? layer){selected=layer;editText.Enabled=layer!=null&&layer.Picture==null;remove.Enabled=layer!=null;canvas.Invalidate();}
  void AddText()
  {
   // The first size is a tenth of the shorter side, so new text reads alike on a small banner and
   // on a full photo.
   var layer=new CompositionLayer{FontSize=Math.Max(12,Math.Min(1000,Math.Min(Project.Width,Project.Height)/10))};
   if(!EditText(layer,"텍스트 추가"))return;
   layer.X=(Project.Width-layer.Width)/2;layer.Y=(Project.Height-layer.Height)/2;Project.Layers.Add(layer);Choose(layer);
  }
  void EditSelected(){if(selected!=null&&selected.Picture==null&&EditText(selected,"텍스트 수정"))canvas.Invalidate();}
  /// <summary>
  /// Asks text, size and colour and fits the layer's box to the text. On 취소 or empty text the
  /// layer is left as it was.
  /// </summary>
  bool EditText(CompositionLayer layer,string title)
  {
   string? text=layer.Text??"";decimal size=layer.FontSize;var color=Color.FromArgb(layer.TextColor);
   if(!Ask(title,"크기(px)",ref text,ref size,4,1000,ref color)||string.IsNullOrWhiteSpace(text))return false;
   layer.Text=text;layer.FontSize=(int)size;layer.TextColor=color.ToArgb();
   // Measured with the font Render uses; MeasureString's own padding keeps the text from wrapping
   // or being clipped by its box.
   using(var b=new Bitmap(1,1))using(var g=Graphics.FromImage(b))using(var font=LayerFont(layer)){var s=g.MeasureString(text,font);layer.Width=(int)Math.Ceiling(s.Width)+2;layer.Height=(int)Math.Ceiling(s.Height)+2;}
   return true;
  }
  /// <summary>
  /// The one small dialog behind 텍스트 추가, 텍스트 수정 and 테두리: a text box when text is not
  /// null, then a number and a colour. The refs change only on 확인.
  /// </summary>
  bool Ask(string title,string label,ref string? text,ref decimal number,decimal min,decimal max,ref Color color)
  {
   bool withText=text!=null;var picked=color;int top=withText?122:14;
   using(var d=new Form{Text=title,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,ShowInTaskbar=false,StartPosition=FormStartPosition.CenterParent,Font=Font,ClientSize=new Size(420,top+94)})
   {
    // Multiline with AcceptsReturn keeps Enter for new lines inside the text box; anywhere else in
    // the dialog Enter still reaches 확인.
    var box=new TextBox{Multiline=true,AcceptsReturn=true,ScrollBars=ScrollBars.Vertical,Text=text,Bounds=new Rectangle(12,12,396,98),Visible=withText};
    var value=new NumericUpDown{Minimum=min,Maximum=max,Value=Math.Max(min,Math.Min(max,number)),Bounds=new Rectangle(96,top,80,28)};
    var swatch=new Panel{BackColor=picked,BorderStyle=BorderStyle.FixedSingle,Bounds=new Rectangle(302,top+2,24,24)};
    var pick=new Button{Text="색 선택",Bounds=new Rectangle(196,top-2,100,32)};pick.Click+=(s,a)=>{using(var c=new ColorDialog{Color=picked})if(c.ShowDialog(d)==DialogResult.OK)swatch.BackColor=picked=c.Color;};
    var ok=new Button{Text="확인",DialogResult=DialogResult.OK,Bounds=new Rectangle(212,top+48,96,34)};var cancel=new Button{Text="취소",DialogResult=DialogResult.Cancel,Bounds=new Rectangle(312,top+48,96,34)};
    d.Controls.AddRange(new Control[]{box,new Label{Text=label,AutoSize=true,Location=new Point(12,top+4)},value,pick,swatch,ok,cancel});d.AcceptButton=ok;d.CancelButton=cancel;
    if(d.ShowDialog(this)!=DialogResult.OK)return false;
    // Read before the using disposes the controls.
    if(withText)text=box.Text;number=value.Value;
   }
   color=picked;return true;
  }
  void AddPicture()
  {
   using(var d=new OpenFileDialog{Filter="이미지|*.jpg;*.jpeg;*.png;*.bmp;*.webp"})
   {
    if(d.ShowDialog(this)!=DialogResult.OK)return;
    CompositionLayer layer;
    try
    {
     using(var loaded=Engine.Load(d.FileName))
     {
      // Only a picture larger than the project shrinks to fit inside it; it is centred.
      double f=Math.Min(1,Math.Min((double)Project.Width/loaded.Width,(double)Project.Height/loaded.Height));int w=Math.Max(1,(int)Math.Round(loaded.Width*f)),h=Math.Max(1,(int)Math.Round(loaded.Height*f));
      layer=new CompositionLayer{Picture=Png(loaded),X=(Project.Width-w)/2,Y=(Project.Height-h)/2,Width=w,Height=h};
     }
    }
    catch(Exception ex){MessageBox.Show(this,ex.Message,"이미지 추가");return;}
    Project.Layers.Add(layer);Choose(layer);
   }
  }
  void SaveProject()
  {
   using(var d=new SaveFileDialog{Filter="편집 프로젝트|*.beltarel",FileName="편집 프로젝트.beltarel"})
    if(d.ShowDialog(this)==DialogResult.OK)try{WriteProject(d.FileName,Project);}catch(Exception ex){MessageBox.Show(this,ex.Message,"프로젝트 저장");}
  }

  /// <summary>
  /// A project over 25,000 px a side or 40,000,000 pixels is refused, like the pictures the viewer
  /// takes.
  /// </summary>
  public static CompositionProject ReadProject(string path)
  {
   CompositionProject p;using(var s=File.OpenRead(path))p=(CompositionProject)Serializer.Deserialize(s);
   if(p.Width<1||p.Height<1||p.Width>25000||p.Height>25000||(long)p.Width*p.Height>40000000)throw new InvalidDataException("편집 프로젝트는 가로·세로 1~25,000px, 전체 4천만 픽셀 이하만 열 수 있습니다.");
   return p;
  }
  public static void WriteProject(string path,CompositionProject project){using(var s=File.Create(path))Serializer.Serialize(s,project);}
  /// <summary>
  /// Field by field, arrays included, so the copy shares nothing with the original. A field added
  /// to either class has to be added here too.
  /// </summary>
  public static CompositionProject Clone(CompositionProject p)=>new CompositionProject{Width=p.Width,Height=p.Height,Background=p.Background,Border=p.Border,BorderColor=p.BorderColor,Picture=(byte[]?)p.Picture?.Clone(),
   Layers=p.Layers.ConvertAll(l=>new CompositionLayer{Text=l.Text,X=l.X,Y=l.Y,Width=l.Width,Height=l.Height,FontSize=l.FontSize,TextColor=l.TextColor,Picture=(byte[]?)l.Picture?.Clone()})};

  protected override void Dispose(bool disposing){if(disposing){foreach(var b in pictures.Values)b.Dispose();pictures.Clear();}base.Dispose(disposing);}

  /// <summary>
  /// The editing surface. It paints through the owner's Render and edits the owner's project, so it
  /// keeps no state beyond the drag in progress.
  /// </summary>
  sealed class Surface:Control
  {
   readonly CompositionEditor owner;bool dragging;PointF start;Point origin;
   public Surface(CompositionEditor owner){this.owner=owner;DoubleBuffered=true;ResizeRedraw=true;Dock=DockStyle.Fill;BackColor=Color.FromArgb(238,240,243);}
   // The project is fitted inside an 18 px margin on each side and centred.
   float Fit=>Math.Min((Width-36f)/owner.Project.Width,(Height-36f)/owner.Project.Height);
   PointF Offset(float scale)=>new PointF((Width-owner.Project.Width*scale)/2,(Height-owner.Project.Height*scale)/2);
   PointF ToProject(Point e){float s=Fit;var o=Offset(s);return new PointF((e.X-o.X)/s,(e.Y-o.Y)/s);}
   CompositionLayer? HitTest(PointF p){var layers=owner.Project.Layers;for(int i=layers.Count-1;i>=0;i--){var l=layers[i];if(new RectangleF(l.X,l.Y,l.Width,l.Height).Contains(p))return l;}return null;}
   protected override void OnPaint(PaintEventArgs e)
   {
    base.OnPaint(e);float s=Fit;if(s<=0)return;var o=Offset(s);var p=owner.Project;var g=e.Graphics;
    var state=g.Save();g.TranslateTransform(o.X,o.Y);g.ScaleTransform(s,s);g.SetClip(new RectangleF(0,0,p.Width,p.Height));owner.Render(g);g.Restore(state);
    // The highlight is drawn in screen pixels once the transform is gone, so its line stays thin at
    // any scale.
    var l=owner.selected;if(l!=null)using(var pen=new Pen(Color.FromArgb(0,120,215),2){DashStyle=DashStyle.Dash})g.DrawRectangle(pen,o.X+l.X*s-2,o.Y+l.Y*s-2,l.Width*s+4,l.Height*s+4);
   }
   /// <summary>
   /// The drag keeps its start in project coordinates and the layer's starting corner, so each move
   /// places the layer from the whole drag and rounding never adds up.
   /// </summary>
   protected override void OnMouseDown(MouseEventArgs e)
   {
    base.OnMouseDown(e);Focus();if(e.Button!=MouseButtons.Left||Fit<=0)return;
    start=ToProject(e.Location);var hit=HitTest(start);owner.Choose(hit);
    if(hit!=null){dragging=true;origin=new Point(hit.X,hit.Y);}Capture=dragging;
   }
   protected override void OnMouseMove(MouseEventArgs e)
   {
    base.OnMouseMove(e);if(Fit<=0)return;var p=ToProject(e.Location);var l=owner.selected;
    if(dragging&&l!=null){l.X=origin.X+(int)Math.Round(p.X-start.X);l.Y=origin.Y+(int)Math.Round(p.Y-start.Y);Invalidate();}
    Cursor=dragging||HitTest(p)!=null?Cursors.SizeAll:Cursors.Default;
   }
   protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);dragging=false;Capture=false;}
  }
 }
}
