using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace BeltaRel
{
 internal sealed class CutoutCanvas:Control
 {
  internal Bitmap Result; readonly byte[] original; internal bool Restore; bool drawing, panning; Point last, panStart; float zoom=1; PointF pan;
  internal Color PreviewBackground=Color.Empty;
  internal int BrushSize=40; // image-space pixels
  /// <summary>
  /// The result is cloned so edits never touch the caller's bitmap; original holds the source
  /// pixels that the restore brush copies back.
  /// </summary>
  public CutoutCanvas(Bitmap source,Bitmap result){Result=(Bitmap)result.Clone();original=BackgroundRemoval.ReadPixels(source);DoubleBuffered=true;Dock=DockStyle.Fill;BackColor=Color.FromArgb(238,240,243);}
  /// <summary>
  /// The image is fitted inside a 10 px margin on each side, scaled by zoom, centred, then offset
  /// by pan.
  /// </summary>
  RectangleF BoundsImage{get{float scale=Math.Min((Width-20f)/Result.Width,(Height-20f)/Result.Height)*zoom;return new RectangleF((Width-Result.Width*scale)/2+pan.X,(Height-Result.Height*scale)/2+pan.Y,Result.Width*scale,Result.Height*scale);}}
  /// <summary>
  /// Clipping to the image rectangle keeps the checkerboard or preview colour from filling the area
  /// outside the picture.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(Result==null)return;var b=BoundsImage;var state=e.Graphics.Save();e.Graphics.SetClip(b);if(PreviewBackground.IsEmpty)using(var check=new HatchBrush(HatchStyle.LargeCheckerBoard,Color.FromArgb(220,223,228),Color.White))e.Graphics.FillRectangle(check,b);else using(var fill=new SolidBrush(PreviewBackground))e.Graphics.FillRectangle(fill,b);e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;e.Graphics.DrawImage(Result,b);e.Graphics.Restore(state);}
  internal void BrushAt(int cx,int cy)
  {
   // BrushSize is a diameter in image pixels; the radius is kept at least 1 so small sizes still
   // paint.
   int radius=Math.Max(1,BrushSize/2);
   // The square is clipped to the image, so a brush near or past an edge touches only the pixels
   // that exist; an empty intersection returns before LockBits.
   var bounds=Rectangle.Intersect(new Rectangle(cx-radius,cy-radius,radius*2+1,radius*2+1),new Rectangle(0,0,Result.Width,Result.Height));
   if(bounds.Width==0||bounds.Height==0)return;
   // The whole bitmap is locked, because Mono's libgdiplus writes a locked sub-rectangle back at
   // the top-left; only the brush rows are copied out and back, so editing stays light.
   var data=Result.LockBits(new Rectangle(0,0,Result.Width,Result.Height),ImageLockMode.ReadWrite,PixelFormat.Format32bppArgb);
   try
   {
    int stride=data.Stride;var row=new byte[bounds.Width*4];
    for(int y=0;y<bounds.Height;y++)
    {
     // Each row is copied out and back so the loop works on managed bytes; the row offset uses
     // the stride, which allows for any row padding.
     IntPtr p=IntPtr.Add(data.Scan0,(bounds.Y+y)*stride+bounds.X*4);Marshal.Copy(p,row,0,row.Length);
     for(int x=0;x<bounds.Width;x++)
     {
      // Pixels outside the circle are skipped, so the square lock region yields a round brush;
      // distance is measured from the brush centre in image space.
      double d=Math.Sqrt(Math.Pow(bounds.X+x-cx,2)+Math.Pow(bounds.Y+y-cy,2));if(d>radius)continue;
      // Feathering spans the outer 18% of the radius, at least one pixel. Example: radius 20 gives
      // a 3.6 px ramp, so a pixel at distance 18.2 gets edge 0.5 and the centre gets 1.
      double edge=Math.Min(1,(radius-d)/Math.Max(1,radius*0.18));
      // Indexes the unlocked original copy, which is packed at exactly Width*4 bytes per row; the
      // locked buffer is read by its own stride instead.
      int src=((bounds.Y+y)*Result.Width+bounds.X+x)*4;
      // Restore copies colour from the pre-removal pixels but blends only alpha toward the
      // original by edge, so colour is reset at once while opacity rises gradually with repeated
      // passes.
      if(Restore){for(int k=0;k<3;k++)row[x*4+k]=original[src+k];row[x*4+3]=(byte)(row[x*4+3]+(original[src+3]-row[x*4+3])*edge);}
      else row[x*4+3]=(byte)(row[x*4+3]*(1-edge));
     }
     Marshal.Copy(row,0,p,row.Length);
    }
   }
   finally{Result.UnlockBits(data);}
   Invalidate();
  }
  void Stroke(Point from,Point to)
  {
   var b=BoundsImage;float imageScale=b.Width/Result.Width;
   // Stamps are spaced at about a fifth of the brush's on-screen diameter so fast drags leave no
   // gaps. Example: a 40 px brush at scale 0.5 is 20 screen px, so a 100 px move gives 25 steps.
   double screen=Math.Sqrt(Math.Pow(to.X-from.X,2)+Math.Pow(to.Y-from.Y,2));int steps=Math.Max(1,(int)(screen/Math.Max(1,BrushSize*imageScale*0.2)));
   // Screen points are mapped back to image pixels through the same bounds used for painting, so
   // brushing stays aligned at any zoom or pan.
   for(int i=0;i<=steps;i++){float x=from.X+(to.X-from.X)*i/(float)steps,y=from.Y+(to.Y-from.Y)*i/(float)steps;BrushAt((int)((x-b.X)/imageScale),(int)((y-b.Y)/imageScale));}
  }
  /// <summary>
  /// Mouse capture is held only while drawing or panning, so drags that leave the control still end
  /// in OnMouseUp.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);Focus();if(e.Button==MouseButtons.Right){panning=true;panStart=e.Location;}else if(e.Button==MouseButtons.Left&&BoundsImage.Contains(e.Location)){drawing=true;last=e.Location;Stroke(last,last);}Capture=drawing||panning;}
  /// <summary>
  /// Pan moves by the delta since the last event, and panStart is reset each time so the offset
  /// does not build up twice.
  /// </summary>
  protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);Cursor=panning?Cursors.Hand:Cursors.Cross;if(panning){pan.X+=e.X-panStart.X;pan.Y+=e.Y-panStart.Y;panStart=e.Location;Invalidate();return;}if(drawing){Stroke(last,e.Location);last=e.Location;}}
  protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);drawing=panning=false;Capture=false;}
  /// <summary>
  /// Each wheel notch zooms by 1.2, clamped between half size and eight times the fitted size.
  /// </summary>
  protected override void OnMouseWheel(MouseEventArgs e){base.OnMouseWheel(e);zoom=Math.Max(.5f,Math.Min(8,zoom*(e.Delta>0?1.2f:1/1.2f)));Invalidate();}
  /// <summary>
  /// The canvas owns its clone of the result and disposes it; Export hands out copies and never
  /// this bitmap.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing&&Result!=null){Result.Dispose();Result=null;}base.Dispose(disposing);}
 }

 internal sealed class CutoutEditor:Form
 {
  internal readonly CutoutCanvas Canvas; readonly ChoiceButton background=new ChoiceButton(); Color chosen=Color.White;
  public CutoutEditor(Bitmap source,Bitmap result)
  {
   Text="배경 제거 · 결과 확인 / 지우기·복원";ClientSize=new Size(1000,720);MinimumSize=new Size(760,520);StartPosition=FormStartPosition.CenterParent;Font=new Font("맑은 고딕",10);BackColor=Color.White;
   Canvas=new CutoutCanvas(source,result);
   var tools=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(12)};
   var erase=new RadioButton{Text="지우기",AutoSize=true,Checked=true};var restore=new RadioButton{Text="복원",AutoSize=true};restore.CheckedChanged+=(s,a)=>Canvas.Restore=restore.Checked;
   tools.Controls.Add(erase);tools.Controls.Add(restore);
   tools.Controls.Add(new Label{Text="브러시(px)",AutoSize=true,Margin=new Padding(12,5,4,0)});var size=new NumericUpDown{Minimum=4,Maximum=400,Value=40,Width=65};size.ValueChanged+=(s,a)=>Canvas.BrushSize=(int)size.Value;tools.Controls.Add(size);
   // Index 0 maps to Color.Empty, which the canvas draws as a checkerboard; index 2 uses the
   // colour picked last.
   background.Items.AddRange(new object[]{"투명 배경 (PNG)","흰색 배경","지정 색 배경"});background.SelectedIndex=0;background.SelectedIndexChanged+=(s,a)=>{Canvas.PreviewBackground=background.SelectedIndex==0?Color.Empty:background.SelectedIndex==1?Color.White:chosen;Canvas.Invalidate();};background.Width=185;tools.Controls.Add(background);
   var color=new Button{Text="배경색 선택",AutoSize=true};color.Click+=(s,a)=>{using(var d=new ColorDialog{Color=chosen})if(d.ShowDialog(this)==DialogResult.OK){chosen=d.Color;background.SelectedIndex=2;Canvas.PreviewBackground=chosen;Canvas.Invalidate();}};tools.Controls.Add(color);
   var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=76,Padding=new Padding(12)};var ok=new Button{Text="적용",DialogResult=DialogResult.OK,Size=new Size(100,36)};var cancel=new Button{Text="취소",DialogResult=DialogResult.Cancel,Size=new Size(100,36)};actions.Controls.Add(ok);actions.Controls.Add(cancel);actions.Controls.Add(new Label{Text="휠: 확대 · 오른쪽 드래그: 이동\n체크무늬는 투명 영역입니다. 적용 후 PNG로 저장하세요.",AutoSize=true,Margin=new Padding(14,0,0,0)});
   CancelButton=cancel;AcceptButton=ok;Controls.Add(Canvas);Controls.Add(actions);Controls.Add(tools);
  }
  public Bitmap Export()
  {
   // A transparent choice returns a copy with alpha intact; the other choices flatten onto an
   // opaque colour.
   if(background.SelectedIndex==0)return(Bitmap)Canvas.Result.Clone();
   var b=new Bitmap(Canvas.Result.Width,Canvas.Result.Height,PixelFormat.Format32bppArgb);using(var g=Graphics.FromImage(b)){g.Clear(background.SelectedIndex==1?Color.White:chosen);g.DrawImageUnscaled(Canvas.Result,0,0);}return b;
  }
 }

 internal static class EditorFeatureTests
 {
  static void Check(bool ok,string message){if(!ok)throw new Exception(message);}
  public static void Run()
  {
   string dir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"editor-tests");Directory.CreateDirectory(dir);
   try
   {
    var project=new CompositionProject{Width=200,Height=100,Background=Color.White.ToArgb(),Border=4,BorderColor=Color.Red.ToArgb()};
    project.Layers.Add(new CompositionLayer{Text="수정 전",X=20,Y=20,Width=100,Height=40,FontSize=24});
    string projectFile=Path.Combine(dir,"roundtrip.beltarel");CompositionEditor.WriteProject(projectFile,project);
    var read=CompositionEditor.ReadProject(projectFile);Check(read.Layers[0].Text=="수정 전"&&read.Border==4,"project roundtrip");
    read.Layers[0].Text="수정 후";Check(project.Layers[0].Text=="수정 전","project independent");
    using(var editor=new CompositionEditor(read))
    {
     using(var exported=editor.Export()){Check(exported.GetPixel(1,1).R>240&&exported.GetPixel(1,1).G<20,"border");Check(exported.GetPixel(190,90).ToArgb()==Color.White.ToArgb(),"background");}
     // The private canvas field is read by reflection so the test can send mouse events straight
     // to it.
     editor.Show();Application.DoEvents();var surface=(Control)typeof(CompositionEditor).GetField("canvas",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(editor);
     // This repeats the composition canvas fit with a 36 px margin so the test can turn project
     // coordinates into screen points.
     float scale=Math.Min((surface.Width-36f)/read.Width,(surface.Height-36f)/read.Height);float ox=(surface.Width-read.Width*scale)/2,oy=(surface.Height-read.Height*scale)/2;
     Action<string,float,float> send=(method,x,y)=>typeof(Control).GetMethod(method,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(surface,new object[]{new MouseEventArgs(MouseButtons.Left,1,(int)(ox+x*scale),(int)(oy+y*scale),0)});
     // Dragging from (25,25) to (40,35) moves the layer by (15,10), giving the expected X 35 and Y
     // 30.
     send("OnMouseDown",25,25);send("OnMouseMove",40,35);send("OnMouseUp",40,35);
     Check(Math.Abs(editor.Project.Layers[0].X-35)<1,"drag position");
     Check(Math.Abs(editor.Project.Layers[0].Y-30)<1,"drag position Y");
     using(var rendered=new Bitmap(editor.Width,editor.Height)){editor.DrawToBitmap(rendered,new Rectangle(Point.Empty,rendered.Size));rendered.Save(Path.Combine(dir,"composition.png"));}
     editor.DialogResult=DialogResult.OK;editor.Close();
    }
    // A 100000 × 100000 project is written and then has to throw on read, which checks the size
    // limit on load.
    var invalid=new CompositionProject{Width=100000,Height=100000};CompositionEditor.WriteProject(projectFile,invalid);bool rejected=false;try{CompositionEditor.ReadProject(projectFile);}catch{rejected=true;}Check(rejected,"invalid project size rejected");
    Check(BatchFiles.Name("main",1,"x.JPG")=="main01.jpg","batch naming");bool batchRejected=false;try{BatchFiles.Name("../x",1,"a.png");}catch{batchRejected=true;}Check(batchRejected,"batch traversal rejected");
    using(var original=new Bitmap(10,10)){
     using(var viewer=new ViewerWindow(null,true)){original.SetPixel(0,0,Color.Red);
     // After the horizontal flip the red pixel must sit at x 9 of the 10 px image, and undo has to
     // bring it back to x 0.
     viewer.Canvas.Document=new ImageDocument((Bitmap)original.Clone());typeof(ViewerWindow).GetMethod("Flip",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(viewer,new object[]{true});Check(viewer.Canvas.Document.Image.GetPixel(9,0).R==255,"horizontal flip");viewer.Canvas.Document.Undo();Check(viewer.Canvas.Document.Image.GetPixel(0,0).R==255,"flip undo");viewer.Canvas.Document.Saved();}
    }
    File.WriteAllText(Path.Combine(dir,"result.txt"),"PASS: project roundtrip, editable text, border/background, invalid project rejection, batch filename, flip/undo, composition UI render");
   }catch(Exception ex){File.WriteAllText(Path.Combine(dir,"result.txt"),ex.ToString());Environment.ExitCode=1;}
  }
 }

 internal sealed class Preset
 {
  /// <summary>
  /// LimitMB 0 means no size target is set for that preset.
  /// </summary>
  public string Label,Note,Url;public int Width,Height;public decimal LimitMB;
  public Preset(string label,int w,int h,decimal limit,string note,string url)
  {Label=label;Width=w;Height=h;LimitMB=limit;Note=note;Url=url;}
  public override string ToString(){return Label;}

  public static readonly Preset[] All = new Preset[] {
    new Preset("1000 × 1000 (네이버 스마트스토어 · 대표)",1000,1000,0,"대표 이미지 권장 크기 · 용량 목표는 사용자 설정입니다.","https://apicenter.commerce.naver.com/docs/commerce-api/current/schemas/원상품-정보-구조체"),
    new Preset("860 × 860 (공통 · 요청 규격)",860,860,0,"요청하신 정사각형 규격입니다. 네이버 상세설명은 아래 가로 860 규격을 선택하세요.",""),
    new Preset("860 × 자동 (네이버 스마트스토어 · 상세)",860,0,20,"가로 860px 권장 · 원본 비율 유지 · 상세 이미지 장당 20MB 제한 안내.","https://help.sell.smartstore.naver.com/faq/content.help?faqId=3923"),
    new Preset("1000 × 1000 (쿠팡 · 대표)",1000,1000,10,"대표 이미지 1000px 이상 · JPG · 10MB 이하 안내. 흰 여백 추가는 배경 제거 기능이 아닙니다.","https://marketplace.coupang.com/mba/listing"),
    new Preset("1600 × 1600 (해외 eBay · 권장)",1600,1600,12,"1600px 정사각형 권장 · 업로더 최대 12MB 안내. 국내 G마켓·옥션과 별개입니다.","https://www.ebay.com/help/selling/listings/taking-photos-your-listings?id=4148"),
    new Preset("직접 입력",1000,1000,0,"원하는 가로·세로 크기를 입력하세요.","")};
 }
 internal sealed class ConvertOptions { public bool Crop; public bool Png; public int Width=1000; public int Height=1000; public int Quality=90; public long Limit=2000000; }
 internal sealed class Converted { public byte[] Bytes; public Size Size; public int Quality; }
}
