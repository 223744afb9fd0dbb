using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
namespace BeltaRel
{
 /// <summary>
 /// The picture the viewer edits. Every edit builds a new bitmap and pushes the old one on the undo
 /// stack untouched, so undo hands back the exact pixels instead of a re-encoded copy.
 /// </summary>
 internal sealed class ImageDocument:IDisposable
 {
  /// <summary>
  /// The same 40,000,000 pixel ceiling WebpCodec applies on load; 8000 × 5000 passes, 30000 × 30000
  /// does not.
  /// </summary>
  const long MaxPixels=40000000;
  readonly Stack<Bitmap> undo=new Stack<Bitmap>(),redo=new Stack<Bitmap>();
  public Bitmap Image{get;private set;}
  public bool Dirty{get;private set;}
  /// <summary>
  /// The document takes ownership of the bitmap.
  /// </summary>
  public ImageDocument(Bitmap image){Image=image;}
  public void MarkEdited()=>Dirty=true;
  public void Saved()=>Dirty=false;
  /// <summary>
  /// An outside result (flip, cutout, composition, capture) becomes one undoable step.
  /// </summary>
  public void Replace(Bitmap next){Commit(next);}
  public void Undo(){if(undo.Count==0)return;redo.Push(Image);Image=undo.Pop();Dirty=true;}
  public void Redo(){if(redo.Count==0)return;undo.Push(Image);Image=redo.Pop();Dirty=true;}
  /// <summary>
  /// The area is clipped to the image first, so a box dragged past an edge crops to what exists; a
  /// box wholly outside leaves nothing and throws rather than producing an empty bitmap.
  /// </summary>
  public void Crop(Rectangle area)
  {
   area.Intersect(new Rectangle(Point.Empty,Image.Size));
   if(area.Width<1||area.Height<1)throw new ArgumentException("자를 영역이 이미지 안에 있어야 합니다.");
   Commit(Copy(Image,area));
  }
  /// <summary>
  /// Cells are laid from the area's top-left, block × block each; the last row and column are cut
  /// at the area edge, so no pixel outside the area changes. Colour is averaged weighted by alpha,
  /// so fully transparent pixels do not darken a half-transparent cell.
  /// </summary>
  public void Mosaic(Rectangle area,int block)
  {
   area.Intersect(new Rectangle(Point.Empty,Image.Size));
   if(area.Width<1||area.Height<1)throw new ArgumentException("모자이크 영역이 이미지 안에 있어야 합니다.");
   block=Math.Max(1,block);var next=Copy(Image,new Rectangle(Point.Empty,Image.Size));
   try
   {
    // The whole copy is locked but only the area's rows are copied out; locking just the area
    // would, on Mono, write the cells back at the top-left (see Copy).
    var data=next.LockBits(new Rectangle(Point.Empty,next.Size),ImageLockMode.ReadWrite,PixelFormat.Format32bppArgb);
    try
    {
     int row=area.Width*4;var bytes=new byte[row*area.Height];Func<int,IntPtr> at=y=>IntPtr.Add(data.Scan0,(area.Y+y)*data.Stride+area.X*4);
     for(int y=0;y<area.Height;y++)Marshal.Copy(at(y),bytes,y*row,row);
     for(int cy=0;cy<area.Height;cy+=block)for(int cx=0;cx<area.Width;cx+=block)
     {
      int w=Math.Min(block,area.Width-cx),h=Math.Min(block,area.Height-cy),n=w*h;long a=0,r=0,g=0,b=0;
      for(int y=cy;y<cy+h;y++)for(int x=cx;x<cx+w;x++){int i=y*row+x*4;int alpha=bytes[i+3];a+=alpha;b+=bytes[i]*alpha;g+=bytes[i+1]*alpha;r+=bytes[i+2]*alpha;}
      // Rounded integer division; a cell with no alpha at all stays fully transparent black.
      byte A=(byte)((a+n/2)/n),R=a==0?(byte)0:(byte)((r+a/2)/a),G=a==0?(byte)0:(byte)((g+a/2)/a),B=a==0?(byte)0:(byte)((b+a/2)/a);
      for(int y=cy;y<cy+h;y++)for(int x=cx;x<cx+w;x++){int i=y*row+x*4;bytes[i]=B;bytes[i+1]=G;bytes[i+2]=R;bytes[i+3]=A;}
     }
     for(int y=0;y<area.Height;y++)Marshal.Copy(bytes,y*row,at(y),row);
    }
    finally{next.UnlockBits(data);}
   }
   catch{next.Dispose();throw;}
   Commit(next);
  }
  /// <summary>
  /// Size is in image pixels, so 48 stays 48 px tall whatever the view zoom is. Typographic format
  /// drops GDI+'s built-in padding, which puts the glyphs' top-left at the point instead of a few
  /// pixels right of it. Grey-scale antialiasing is used because ClearType fringes break on
  /// transparent pixels.
  /// </summary>
  public void AddText(string text,PointF at,float size,Color color)
  {
   if(string.IsNullOrEmpty(text))return;
   Draw(g=>{g.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;using var font=new Font("맑은 고딕",Math.Max(1,size),FontStyle.Bold,GraphicsUnit.Pixel);using var brush=new SolidBrush(color);using var format=(StringFormat)StringFormat.GenericTypographic.Clone();format.FormatFlags|=StringFormatFlags.NoClip|StringFormatFlags.MeasureTrailingSpaces;g.DrawString(text,font,brush,at,format);});
  }
  /// <summary>
  /// Size is the sticker's width and height in image pixels, centred on the point.
  /// </summary>
  public void Sticker(int kind,PointF centre,float size)
  {
   Draw(g=>DrawSticker(g,kind,new RectangleF(centre.X-size/2,centre.Y-size/2,size,size)));
  }
  /// <summary>
  /// RotateFlip only moves pixels, so a quarter turn is lossless and four of them give back the
  /// original.
  /// </summary>
  public void Rotate(bool clockwise){var next=Copy(Image,new Rectangle(Point.Empty,Image.Size));next.RotateFlip(clockwise?RotateFlipType.Rotate90FlipNone:RotateFlipType.Rotate270FlipNone);Commit(next);}
  /// <summary>
  /// The pixel limit is checked in long before any bitmap exists, so 30000 × 30000 is refused
  /// instead of failing in GDI+ with an out-of-memory error. TileFlipXY mirrors the edge pixels
  /// for the bicubic filter, which keeps a pale halo off the borders.
  /// </summary>
  public void ResizeImage(int width,int height)
  {
   if(width<1||height<1)throw new ArgumentException("가로와 세로는 1픽셀 이상이어야 합니다.");
   if((long)width*height>MaxPixels)throw new ArgumentException("이미지 크기 한도: 4천만 픽셀 이내로 조정하세요. (예: 8000 × 5000)");
   if(width==Image.Width&&height==Image.Height)return;
   var next=new Bitmap(width,height,PixelFormat.Format32bppArgb);
   try
   {
    using var g=Graphics.FromImage(next);using var wrap=new ImageAttributes();wrap.SetWrapMode(WrapMode.TileFlipXY);
    g.CompositingMode=CompositingMode.SourceCopy;g.CompositingQuality=CompositingQuality.HighQuality;g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.PixelOffsetMode=PixelOffsetMode.HighQuality;g.SmoothingMode=SmoothingMode.HighQuality;
    g.DrawImage(Image,new Rectangle(0,0,width,height),0,0,Image.Width,Image.Height,GraphicsUnit.Pixel,wrap);
   }
   catch{next.Dispose();throw;}
   Commit(next);
  }
  /// <summary>
  /// PNG keeps alpha as it is. JPG has no alpha, so the picture is laid on white first; otherwise
  /// transparent areas would turn black. The file is encoded in memory and written only once
  /// encoding succeeded, so an encoder error never leaves a half-written file behind.
  /// </summary>
  public void Save(string path,bool jpg)
  {
   byte[] bytes;
   if(!jpg){using var stream=new MemoryStream();Image.Save(stream,ImageFormat.Png);bytes=stream.ToArray();}
   else
   {
    using var flat=new Bitmap(Image.Width,Image.Height,PixelFormat.Format24bppRgb);
    using(var g=Graphics.FromImage(flat)){g.Clear(Color.White);g.DrawImage(Image,new Rectangle(0,0,Image.Width,Image.Height),0,0,Image.Width,Image.Height,GraphicsUnit.Pixel);}
    bytes=Engine.Jpeg(flat,92);
   }
   File.WriteAllBytes(path,bytes);Dirty=false;
  }
  public void Dispose(){Image?.Dispose();foreach(var b in undo)b.Dispose();foreach(var b in redo)b.Dispose();undo.Clear();redo.Clear();}
  /// <summary>
  /// Draws the three stickers into the box: 0 a smiling face, 1 a heart, 2 a star. The same code
  /// paints the 22 px toolbar glyph, so the shapes are kept bold and lines never go under 1 px. The
  /// face keeps its features below 35 % of its height, leaving the forehead plain yellow.
  /// </summary>
  public static void DrawSticker(Graphics g,int kind,RectangleF r)
  {
   var state=g.Save();
   try
   {
    g.SmoothingMode=SmoothingMode.AntiAlias;g.PixelOffsetMode=PixelOffsetMode.HighQuality;
    // The shape is drawn in a square centred in the box, inset by half the outline so the stroke
    // stays inside it.
    float s=Math.Min(r.Width,r.Height),line=Math.Max(1,s/24);float x=r.X+(r.Width-s)/2+line/2,y=r.Y+(r.Height-s)/2+line/2;s-=line;
    PointF P(float u,float v)=>new PointF(x+u*s,y+v*s);
    if(kind==0)
    {
     using(var fill=new SolidBrush(Color.FromArgb(255,205,45)))g.FillEllipse(fill,x,y,s,s);
     using(var pen=new Pen(Color.FromArgb(205,125,15),line))g.DrawEllipse(pen,x,y,s,s);
     using(var eye=new SolidBrush(Color.FromArgb(75,45,20))){g.FillEllipse(eye,x+.29f*s,y+.35f*s,.12f*s,.17f*s);g.FillEllipse(eye,x+.59f*s,y+.35f*s,.12f*s,.17f*s);}
     using(var smile=new Pen(Color.FromArgb(75,45,20),Math.Max(1.2f,s*.07f)){StartCap=LineCap.Round,EndCap=LineCap.Round})g.DrawArc(smile,x+.25f*s,y+.34f*s,.5f*s,.42f*s,25,130);
    }
    else if(kind==1)
    {
     // Two lobes meet in a dip at the top centre and run down to the point at the bottom.
     using var path=new GraphicsPath();
     path.AddBezier(P(.5f,.27f),P(.44f,.12f),P(.36f,.07f),P(.25f,.07f));path.AddBezier(P(.25f,.07f),P(.1f,.07f),P(0,.19f),P(0,.36f));
     path.AddBezier(P(0,.36f),P(0,.6f),P(.3f,.77f),P(.5f,.95f));path.AddBezier(P(.5f,.95f),P(.7f,.77f),P(1,.6f),P(1,.36f));
     path.AddBezier(P(1,.36f),P(1,.19f),P(.9f,.07f),P(.75f,.07f));path.AddBezier(P(.75f,.07f),P(.64f,.07f),P(.56f,.12f),P(.5f,.27f));path.CloseFigure();
     using(var fill=new SolidBrush(Color.FromArgb(232,40,62)))g.FillPath(fill,path);
     using(var pen=new Pen(Color.FromArgb(165,18,40),line){LineJoin=LineJoin.Round})g.DrawPath(pen,path);
     // A soft shine on the left lobe; below 40 px it would only blur the shape, so it is left off.
     if(s>=40)using(var shine=new SolidBrush(Color.FromArgb(120,255,255,255)))g.FillEllipse(shine,x+.14f*s,y+.17f*s,.16f*s,.1f*s);
    }
    else
    {
     // A regular star spans 1 + cos 36° ≈ 1.81 outer radii vertically, so it is sized to fit the
     // square and moved down to sit in the middle of it.
     float radius=Math.Min(s/2/(float)Math.Sin(Math.PI*.4),s/1.809f),cx=x+s/2,cy=y+s/2+radius*.0955f;var points=new PointF[10];
     for(int i=0;i<10;i++){double angle=-Math.PI/2+i*Math.PI/5;float d=i%2==0?radius:radius*.42f;points[i]=new PointF(cx+d*(float)Math.Cos(angle),cy+d*(float)Math.Sin(angle));}
     using(var fill=new SolidBrush(Color.FromArgb(255,193,25)))g.FillPolygon(fill,points);
     using(var pen=new Pen(Color.FromArgb(200,125,0),line){LineJoin=LineJoin.Round})g.DrawPolygon(pen,points);
    }
   }
   finally{g.Restore(state);}
  }
  /// <summary>
  /// Text and stickers are drawn onto a copy, so a drawing error leaves the current image and the
  /// stacks as they were.
  /// </summary>
  void Draw(Action<Graphics> paint)
  {
   var next=Copy(Image,new Rectangle(Point.Empty,Image.Size));
   try{using var g=Graphics.FromImage(next);g.SmoothingMode=SmoothingMode.AntiAlias;g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.PixelOffsetMode=PixelOffsetMode.HighQuality;paint(g);}
   catch{next.Dispose();throw;}
   Commit(next);
  }
  /// <summary>
  /// One finished step: the old image goes on the undo stack as it is and the redo branch is
  /// dropped, because it no longer follows from the new picture.
  /// </summary>
  void Commit(Bitmap next)
  {
   undo.Push(Image);Image=next;Dirty=true;
   while(redo.Count>0)redo.Pop().Dispose();
  }
  /// <summary>
  /// Raw row copy rather than DrawImage, so the pixels (alpha included) come over bit for bit and
  /// the file's DPI cannot rescale anything.
  /// </summary>
  static Bitmap Copy(Bitmap source,Rectangle area)
  {
   var next=new Bitmap(area.Width,area.Height,PixelFormat.Format32bppArgb);
   try
   {
    // The whole source is locked even for a crop: Mono's libgdiplus writes a locked
    // sub-rectangle back at the top-left on unlock, even read-only, which would paste the crop
    // over the corner of the picture that undo returns to.
    var from=source.LockBits(new Rectangle(Point.Empty,source.Size),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
    try
    {
     var to=next.LockBits(new Rectangle(Point.Empty,area.Size),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);
     try{var row=new byte[area.Width*4];for(int y=0;y<area.Height;y++){Marshal.Copy(IntPtr.Add(from.Scan0,(area.Y+y)*from.Stride+area.X*4),row,0,row.Length);Marshal.Copy(row,0,IntPtr.Add(to.Scan0,y*to.Stride),row.Length);}}
     finally{next.UnlockBits(to);}
    }
    finally{source.UnlockBits(from);}
    return next;
   }
   catch{next.Dispose();throw;}
  }
 }
}
