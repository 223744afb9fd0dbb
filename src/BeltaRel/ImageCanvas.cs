using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace BeltaRel
{
 /// <summary>
 /// The viewer's picture area: shows the document fitted, zoomed and panned, and turns drags and
 /// clicks into document edits for the current tool.
 /// </summary>
 internal sealed class ImageCanvas:Control
 {
  ImageDocument? document; ViewerTool tool; float scale=1; PointF origin; bool fitted=true, panning, selecting; Point last, pointer; PointF anchor;
  /// <summary>
  /// Runs after every edit the canvas makes, after a wheel zoom and after a resize refits the view,
  /// so the viewer's status line shows the new size and zoom percentage.
  /// </summary>
  internal Action? Changed;
  internal string InsertText="";
  internal float TextSize=48;
  internal Color Ink=Color.Black;
  internal int StickerKind;
  internal float StickerSize=120;
  const float MinScale=.02f, MaxScale=32, Gap=10;
  public ImageCanvas(){DoubleBuffered=true;SetStyle(ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer,true);BackColor=Color.FromArgb(238,240,243);Cursor=Cursors.Hand;}
  /// <summary>
  /// Setting a document does not dispose the previous one; the viewer owns documents and decides
  /// when they go. The viewer cancels and fits after it sets one.
  /// </summary>
  internal ImageDocument? Document{get=>document;set=>document=value;}
  internal ViewerTool Tool{get=>tool;set{tool=value;Cancel();Cursor=value==ViewerTool.Move?Cursors.Hand:value==ViewerTool.Text?Cursors.IBeam:Cursors.Cross;}}
  internal float ScaleFactor=>scale;
  /// <summary>
  /// The shown image in control coordinates; empty when there is no document. Every mapping
  /// between screen points and image pixels goes through origin and scale, the same pair this uses.
  /// </summary>
  internal RectangleF ImageBounds=>document==null?RectangleF.Empty:new RectangleF(origin.X,origin.Y,document.Image.Width*scale,document.Image.Height*scale);
  /// <summary>
  /// Drops a half-made crop or mosaic box and any pan, e.g. before the viewer changes the image
  /// under it.
  /// </summary>
  internal void Cancel(){selecting=panning=false;Capture=false;Invalidate();}
  /// <summary>
  /// Fits the whole image inside a 10 px margin but never above 100 %, so a small picture stays
  /// sharp instead of being blown up. Example: 400 × 200 in a 900 × 500 canvas shows at 100 %,
  /// 4000 × 2000 at 22 %. The view stays fitted through later resizes until the user zooms.
  /// </summary>
  internal void Fit()
  {
   fitted=true;
   if(document!=null){var size=document.Image.Size;scale=Math.Min(1,Math.Min(Math.Max(1,Width-2*Gap)/size.Width,Math.Max(1,Height-2*Gap)/size.Height));origin=new PointF((Width-size.Width*scale)/2,(Height-size.Height*scale)/2);}
   else scale=1;
   Invalidate();
  }
  internal void Actual(){if(document==null)return;scale=1;fitted=false;var size=document.Image.Size;origin=new PointF((Width-size.Width)/2f,(Height-size.Height)/2f);Invalidate();}
  internal void Zoom(float factor)=>ZoomAt(factor,new PointF(Width/2f,Height/2f));
  /// <summary>
  /// The image point under the given screen point stays put, so wheel zoom follows the cursor and
  /// the menu zoom keeps the centre. The scale is clamped to 2 %–3200 %.
  /// </summary>
  void ZoomAt(float factor,PointF at)
  {
   if(document==null||factor<=0)return;
   float next=Math.Max(MinScale,Math.Min(MaxScale,scale*factor));
   origin=new PointF(at.X-(at.X-origin.X)/scale*next,at.Y-(at.Y-origin.Y)/scale*next);scale=next;fitted=false;Invalidate();
  }
  PointF ToImage(PointF p)=>new PointF((p.X-origin.X)/scale,(p.Y-origin.Y)/scale);
  PointF ToScreen(PointF p)=>new PointF(origin.X+p.X*scale,origin.Y+p.Y*scale);
  /// <summary>
  /// The selection is kept in image coordinates from the press, so a wheel zoom in the middle of a
  /// drag does not shift the box's first corner.
  /// </summary>
  RectangleF Selection{get{var a=ToScreen(anchor);return RectangleF.FromLTRB(Math.Min(a.X,pointer.X),Math.Min(a.Y,pointer.Y),Math.Max(a.X,pointer.X),Math.Max(a.Y,pointer.Y));}}
  protected override void OnResize(EventArgs e){base.OnResize(e);if(fitted){Fit();Changed?.Invoke();}else Invalidate();}
  /// <summary>
  /// Left drag pans with Move and draws a box with Crop and Mosaic; a left click places text or a
  /// sticker.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e)
  {
   base.OnMouseDown(e);Focus();if(document==null)return;
   if(e.Button==MouseButtons.Left&&tool==ViewerTool.Move){panning=true;last=e.Location;}
   else if(e.Button==MouseButtons.Left&&(tool==ViewerTool.Crop||tool==ViewerTool.Mosaic)){selecting=true;anchor=ToImage(e.Location);pointer=e.Location;}
   else if(e.Button==MouseButtons.Left&&ImageBounds.Contains(e.Location))Place(ToImage(e.Location));
   Capture=panning||selecting;
  }
  protected override void OnMouseMove(MouseEventArgs e)
  {
   base.OnMouseMove(e);
   if(panning){origin=new PointF(origin.X+e.X-last.X,origin.Y+e.Y-last.Y);last=e.Location;fitted=false;Invalidate();}
   else if(selecting){pointer=e.Location;Invalidate();}
  }
  /// <summary>
  /// The box is turned into whole image pixels by rounding both edges and clipping to the image. A
  /// box under 2 screen px either way is taken as a stray click and ignored.
  /// </summary>
  protected override void OnMouseUp(MouseEventArgs e)
  {
   base.OnMouseUp(e);bool apply=selecting&&document!=null;pointer=e.Location;var box=Selection;selecting=panning=false;Capture=false;Invalidate();
   if(!apply||box.Width<2||box.Height<2)return;
   PointF a=ToImage(box.Location),b=ToImage(new PointF(box.Right,box.Bottom));
   var area=Rectangle.FromLTRB((int)Math.Round(a.X),(int)Math.Round(a.Y),(int)Math.Round(b.X),(int)Math.Round(b.Y));area.Intersect(new Rectangle(Point.Empty,document!.Image.Size));
   if(area.Width<1||area.Height<1)return;
   if(tool==ViewerTool.Crop){document.Crop(area);Fit();}
   // Blocks scale with the box: about 12 across its longer side, at least 4 px. A 300 × 60 number
   // plate gets 25 px blocks, a 200 × 200 face 17 px.
   else document.Mosaic(area,Math.Max(4,(int)Math.Round(Math.Max(area.Width,area.Height)/12f)));
   Changed?.Invoke();
  }
  /// <summary>
  /// Text goes with its top-left at the click and a sticker centred on it; empty text does nothing.
  /// </summary>
  void Place(PointF at)
  {
   if(tool==ViewerTool.Text){if(string.IsNullOrWhiteSpace(InsertText))return;document!.AddText(InsertText,at,TextSize,Ink);}
   else if(tool==ViewerTool.Sticker)document!.Sticker(StickerKind,at,StickerSize);
   else return;
   Invalidate();Changed?.Invoke();
  }
  protected override void OnMouseWheel(MouseEventArgs e){base.OnMouseWheel(e);if(document==null||e.Delta==0)return;ZoomAt(e.Delta>0?1.2f:1/1.2f,e.Location);Changed?.Invoke();}
  /// <summary>
  /// A checkerboard shows through transparent pixels. Only the source pixels that cover the visible
  /// part are drawn, so a 3200 % view draws a few dozen pixels instead of a destination rectangle
  /// hundreds of thousands of pixels wide; above 100 % they stay crisp squares.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e)
  {
   base.OnPaint(e);if(document==null)return;var g=e.Graphics;var image=document.Image;
   var view=RectangleF.Intersect(ImageBounds,ClientRectangle);if(view.Width<=0||view.Height<=0)return;
   using(var check=new HatchBrush(HatchStyle.LargeCheckerBoard,Color.FromArgb(220,223,228),Color.White))g.FillRectangle(check,view);
   var tl=ToImage(view.Location);var br=ToImage(new PointF(view.Right,view.Bottom));
   var src=Rectangle.FromLTRB((int)Math.Floor(tl.X),(int)Math.Floor(tl.Y),(int)Math.Ceiling(br.X),(int)Math.Ceiling(br.Y));src.Intersect(new Rectangle(Point.Empty,image.Size));
   if(src.Width>0&&src.Height>0)
   {
    var dst=ToScreen(src.Location);g.InterpolationMode=scale>=1?InterpolationMode.NearestNeighbor:InterpolationMode.HighQualityBicubic;g.PixelOffsetMode=PixelOffsetMode.Half;
    g.DrawImage(image,new RectangleF(dst.X,dst.Y,src.Width*scale,src.Height*scale),src,GraphicsUnit.Pixel);g.PixelOffsetMode=PixelOffsetMode.Default;
   }
   if(!selecting)return;
   // The box gets a white line under a dark dash, so it shows on light and dark pictures alike;
   // for a crop, what would be cut away is dimmed.
   var box=Selection;
   if(tool==ViewerTool.Crop)using(var outside=new Region(view)){outside.Exclude(box);using var dim=new SolidBrush(Color.FromArgb(110,0,0,0));g.FillRegion(dim,outside);}
   else using(var tint=new SolidBrush(Color.FromArgb(50,255,255,255)))g.FillRectangle(tint,box);
   using(var white=new Pen(Color.White,1.5f))g.DrawRectangle(white,box.X,box.Y,box.Width,box.Height);
   using(var dash=new Pen(Color.FromArgb(40,40,40),1.5f){DashStyle=DashStyle.Dash})g.DrawRectangle(dash,box.X,box.Y,box.Width,box.Height);
  }
 }
}
