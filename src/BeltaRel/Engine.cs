using System; using System.Drawing; using System.Drawing.Drawing2D; using System.Drawing.Imaging;
using System.IO; using System.Linq; using System.Threading; using System.Windows.Forms;
namespace BeltaRel {
 /// <summary>
 /// Loading, resizing, encoding and naming for the batch converter and the viewer.
 /// </summary>
 static class Engine {
  /// <summary>
  /// WebP goes through the anim_dump decoder. Other files are read into memory first, so the file is
  /// not held open, and drawn into a new 32bpp ARGB bitmap; an unreadable file throws here.
  /// </summary>
  public static Bitmap Load(string path){if(Path.GetExtension(path).Equals(".webp",StringComparison.OrdinalIgnoreCase))return SolreNia.WebpCodec.Load(path);
   using(MemoryStream stream=new MemoryStream(File.ReadAllBytes(path)))using(Image image=Image.FromStream(stream)){Bitmap b=new Bitmap(image.Width,image.Height,PixelFormat.Format32bppArgb);try{using(Graphics g=Graphics.FromImage(b))g.DrawImage(image,new Rectangle(0,0,b.Width,b.Height));return b;}catch{b.Dispose();throw;}}}
  /// <summary>
  /// 1 MB = 1,000,000 bytes, as in MainWindow.Options: 812,000 gives "812 KB", 1,940,000 "1.94 MB".
  /// </summary>
  public static string SizeText(long bytes){return bytes>=1000000?(bytes/1000000.0).ToString("0.00")+" MB":(bytes/1000.0).ToString("0")+" KB";}
  /// <summary>
  /// The number is padded to at least the given digits, never cut. A prefix that could leave the
  /// export folder or is not a valid file name on Windows is refused.
  /// </summary>
  public static string Name(string prefix,int number,int digits,bool png){if(string.IsNullOrWhiteSpace(prefix)||prefix.Contains("..")||prefix.IndexOfAny(Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToArray())>=0)throw new ArgumentException("파일명 앞부분에는 \\ / : * ? \" < > | 와 .. 을 쓸 수 없습니다.");
   return prefix+number.ToString().PadLeft(digits,'0')+(png?".png":".jpg");}
  /// <summary>
  /// Height 0 keeps the aspect ratio. Fit scales the whole picture inside the target on white;
  /// Crop fills the target and cuts the centre. Transparent areas become white, so the result is
  /// opaque.
  /// </summary>
  public static Bitmap Render(Bitmap source,ConvertOptions options){int w=options.Width,h=options.Height>0?options.Height:Math.Max(1,(int)Math.Round((double)source.Height*w/source.Width));
   float scale=options.Crop?Math.Max((float)w/source.Width,(float)h/source.Height):Math.Min((float)w/source.Width,(float)h/source.Height);float dw=source.Width*scale,dh=source.Height*scale;
   Bitmap result=new Bitmap(w,h,PixelFormat.Format32bppArgb);try{using(Graphics g=Graphics.FromImage(result))using(ImageAttributes edges=new ImageAttributes()){g.Clear(Color.White);g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.PixelOffsetMode=PixelOffsetMode.HighQuality;
    // TileFlipXY keeps the bicubic filter from blending the outer pixels with transparent black.
    edges.SetWrapMode(WrapMode.TileFlipXY);g.DrawImage(source,new Rectangle((int)Math.Round((w-dw)/2),(int)Math.Round((h-dh)/2),(int)Math.Round(dw),(int)Math.Round(dh)),0,0,source.Width,source.Height,GraphicsUnit.Pixel,edges);}return result;}catch{result.Dispose();throw;}}
  /// <summary>
  /// JPG quality is lowered in steps of 5 down to 20 until the bytes fit; the size is never reduced
  /// to fit. PNG is encoded once. The token is checked before and between steps.
  /// </summary>
  public static Converted Convert(string path,ConvertOptions options,CancellationToken token){token.ThrowIfCancellationRequested();
   using(Bitmap source=Load(path))using(Bitmap image=Render(source,options)){
    if(options.Png){token.ThrowIfCancellationRequested();byte[] png=Encode(m=>image.Save(m,ImageFormat.Png));if(png.LongLength>options.Limit)throw new InvalidOperationException("PNG 결과("+SizeText(png.LongLength)+")가 목표 용량을 넘습니다. JPG를 선택하거나 목표 용량을 늘리세요.");return new Converted{Bytes=png,Size=image.Size,Quality=100};}
    for(int quality=options.Quality;;quality=Math.Max(20,quality-5)){token.ThrowIfCancellationRequested();byte[] jpg=Jpeg(image,quality);
     if(jpg.LongLength<=options.Limit)return new Converted{Bytes=jpg,Size=image.Size,Quality=quality};
     if(quality<=20)throw new InvalidOperationException("최저 품질(20)에서도 목표 용량("+SizeText(options.Limit)+")을 넘습니다. 목표 용량을 늘리거나 크기를 줄이세요.");}}}
  static byte[] Encode(Action<Stream> save){using(MemoryStream m=new MemoryStream()){save(m);return m.ToArray();}}
  /// <summary>
  /// JPG bytes at the given quality; the viewer's JPG save uses it too.
  /// </summary>
  public static byte[] Jpeg(Bitmap image,int quality){ImageCodecInfo jpeg=ImageCodecInfo.GetImageEncoders().First(c=>c.FormatID==ImageFormat.Jpeg.Guid);using(EncoderParameters parameters=new EncoderParameters(1)){parameters.Param[0]=new EncoderParameter(System.Drawing.Imaging.Encoder.Quality,(long)quality);return Encode(m=>image.Save(m,jpeg,parameters));}}
  /// <summary>
  /// CreateNew makes an existing file throw before anything is written, so it stays untouched.
  /// </summary>
  public static void WriteNew(string path,byte[] bytes){using(FileStream f=new FileStream(path,FileMode.CreateNew,FileAccess.Write))f.Write(bytes,0,bytes.Length);}
 }
 /// <summary>
 /// One row of the batch: the source, its grid row, its name and, once converted, the temp result.
 /// </summary>
 sealed class Entry { public string Path; public Size OriginalSize; public long OriginalBytes; public DataGridViewRow Row; public string Prefix="main"; public string OutputName; public string Result; public Size OutputSize; public long OutputBytes; public string State="변환 전"; }
}
