/*
 * Reads WebP files for display by checking their RIFF chunk structure and size limits, then
 * running a bundled `anim_dump.exe` to write each frame as a PAM file into a working folder.
 * `ReadPam` turns one such frame into a 32-bit ARGB bitmap, and `Load` chains decoding and reading
 * through a temporary folder that it deletes afterwards. A second class tints window frames
 * through DWM and builds a persisted window-transparency menu.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace SolreNia {
 public sealed class WebpInfo { public int Width, Height; public readonly List<int> Durations=new List<int>(); public bool Animated{get{return Durations.Count>0;}} }
 public static class WebpCodec {
  /// <summary>
  /// Reads a 24-bit little-endian value; for example, bytes FF 01 00 give 511, and the VP8X canvas
  /// fields add 1 to it, giving 512.
  /// </summary>
  static int U24(byte[] b,int p){return b[p]|(b[p+1]<<8)|(b[p+2]<<16);} public static WebpInfo Inspect(string path){
   // The length is checked before `ReadAllBytes`, so oversized files are never loaded into memory.
   if(new FileInfo(path).Length>50000000L)throw new InvalidDataException("WebP는 파일당 50 MB 이하로 선택하세요.");
   byte[] d=File.ReadAllBytes(path);WebpInfo r=new WebpInfo();if(d.Length<20||Encoding.ASCII.GetString(d,0,4)!="RIFF"||Encoding.ASCII.GetString(d,8,4)!="WEBP"||(int)BitConverter.ToUInt32(d,4)!=d.Length-8)throw new InvalidDataException("올바른 WebP 파일이 아닙니다.");
   // Each chunk is an 8-byte tag-and-length header followed by its payload; a declared length
   // running past the end of the file is rejected before any payload is read.
   int p=12;while(p<d.Length){if(d.Length-p<8)throw new InvalidDataException("손상된 WebP 청크입니다.");string t=Encoding.ASCII.GetString(d,p,4);uint len=BitConverter.ToUInt32(d,p+4);p+=8;if((long)len>d.Length-p)throw new InvalidDataException("잘린 WebP 파일입니다.");
    // VP8X wins over later frame chunks because the `VP8 ` and `VP8L` branches only run while
    // `Width` is still 0.
    if(t=="VP8X"&&len>=10){r.Width=U24(d,p+4)+1;r.Height=U24(d,p+7)+1;}
    else if(t=="VP8 "&&len>=10&&r.Width==0){if(d[p+3]!=0x9d||d[p+4]!=1||d[p+5]!=0x2a)throw new InvalidDataException("잘못된 WebP 프레임입니다.");r.Width=BitConverter.ToUInt16(d,p+6)&0x3fff;r.Height=BitConverter.ToUInt16(d,p+8)&0x3fff;}
    else if(t=="VP8L"&&len>=5&&r.Width==0){if(d[p]!=0x2f)throw new InvalidDataException("잘못된 WebP 프레임입니다.");uint b=BitConverter.ToUInt32(d,p+1);r.Width=(int)(b&0x3fff)+1;r.Height=(int)((b>>14)&0x3fff)+1;}
    else if(t=="ANMF"){if(len<16)throw new InvalidDataException("손상된 WebP 애니메이션입니다.");r.Durations.Add(Math.Max(10,U24(d,p+12)));}
    // Payloads are padded to even sizes, so a 7-byte chunk advances `p` by 8; the walk must land
    // exactly on the file end.
    p=checked(p+(int)len+((int)len&1));}
   // Limits compare total pixels across frames: 4000×4000 with 5 frames is exactly 80 million and
   // passes, while 6 frames fails.
   long pixels=(long)r.Width*r.Height;int frames=Math.Max(1,r.Durations.Count);if(p!=d.Length||pixels<1||pixels>40000000||frames>1000||pixels*frames>80000000)throw new InvalidDataException("WebP 크기 한도: 4천만 픽셀, 1,000프레임, 전체 프레임 합계 8천만 픽셀 이내입니다.");return r;}
  static string Quote(string s){if(s.IndexOfAny(new[]{'"','\r','\n'})>=0)throw new ArgumentException("지원하지 않는 파일 경로입니다.");return "\""+s+"\"";}
  public static WebpInfo Decode(string path,string folder,CancellationToken token){
   // The copy is inspected again because the external tool reads the copy, not the caller's file;
   // `File.Copy` with overwrite false fails if `input.webp` already exists in `folder`.
   token.ThrowIfCancellationRequested();WebpInfo info=Inspect(path);Directory.CreateDirectory(folder);string input=Path.Combine(folder,"input.webp");File.Copy(path,input,false);info=Inspect(input);
   // Both output streams are drained asynchronously, so the tool cannot stall on a full pipe while
   // this thread waits.
   using(Process p=new Process()){p.StartInfo=new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"webp","anim_dump.exe"),"-pam -folder . -prefix frame_ input.webp"){WorkingDirectory=folder,UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true};p.Start();Task<string> error=p.StandardError.ReadToEndAsync(),output=p.StandardOutput.ReadToEndAsync();Stopwatch stopwatch=Stopwatch.StartNew();
    // Polls every 100 ms, and kills the process on cancellation or after 60 seconds; cancellation
    // is reported in preference to the timeout.
    while(!p.WaitForExit(100)){if(!token.IsCancellationRequested&&stopwatch.Elapsed.TotalSeconds<=60)continue;try{p.Kill();}catch{}p.WaitForExit();token.ThrowIfCancellationRequested();throw new IOException("WebP 읽기 제한 시간(60초)을 초과했습니다.");}
    Task.WaitAll(new Task[]{error,output});token.ThrowIfCancellationRequested();if(p.ExitCode!=0)throw new InvalidDataException("WebP를 읽을 수 없습니다. 파일이 손상되었는지 확인하세요.");
   }
   // A still image yields one frame, so the expected count is at least 1.
   if(Directory.GetFiles(folder,"frame_*.pam").Length!=Math.Max(1,info.Durations.Count))throw new InvalidDataException("WebP 프레임 수가 일치하지 않습니다.");return info;
  }
  /// <summary>
  /// Reads a header of at most 512 bytes, requires exactly width×height×4 pixel bytes after it, and
  /// swaps bytes 0 and 2 of each pixel from RGBA into the BGRA order that `Format32bppArgb` uses in
  /// memory; rows are placed using `Stride`, and the bitmap is disposed if anything fails.
  /// </summary>
  public static Bitmap ReadPam(string path){using(FileStream f=File.OpenRead(path)){StringBuilder h=new StringBuilder();int c;while(h.Length<512&&(c=f.ReadByte())>=0){h.Append((char)c);if(h.ToString().EndsWith("ENDHDR\n"))break;}string s=h.ToString();int width=0,height=0;foreach(string x in s.Split('\n')){if(x.StartsWith("WIDTH "))width=int.Parse(x.Substring(6));if(x.StartsWith("HEIGHT "))height=int.Parse(x.Substring(7));}if(!s.StartsWith("P7\n")||!s.Contains("DEPTH 4\n")||!s.Contains("MAXVAL 255\n")||width<1||height<1||(long)width*height>40000000||f.Length-f.Position!=(long)width*height*4)throw new InvalidDataException("잘못된 WebP 해독 결과입니다.");Bitmap b=new Bitmap(width,height,PixelFormat.Format32bppArgb);try{BitmapData d=b.LockBits(new Rectangle(0,0,width,height),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);try{byte[] row=new byte[width*4];for(int y=0;y<height;y++){for(int n=0;n<row.Length;){int r=f.Read(row,n,row.Length-n);if(r==0)throw new EndOfStreamException();n+=r;}for(int i=0;i<row.Length;i+=4){byte t=row[i];row[i]=row[i+2];row[i+2]=t;}Marshal.Copy(row,0,IntPtr.Add(d.Scan0,y*d.Stride),row.Length);}}finally{b.UnlockBits(d);}return b;}catch{b.Dispose();throw;}}}
  /// <summary>
  /// Only the first frame is returned; the folder is removed even when decoding throws.
  /// </summary>
  public static Bitmap Load(string path){string folder=Path.Combine(Path.GetTempPath(),"BrinozoWebp",Guid.NewGuid().ToString("N"));try{Decode(path,folder,CancellationToken.None);return ReadPam(Path.Combine(folder,"frame_0000.pam"));}finally{if(Directory.Exists(folder))Directory.Delete(folder,true);}}
 }
 internal static class WindowAppearance {
  [DllImport("dwmapi.dll",PreserveSig=true)] static extern int DwmSetWindowAttribute(IntPtr h,int attribute,ref int value,int size);
  internal static void Frame(System.Windows.Forms.Form form,Color border,Color caption,Color text) {
   // A `SlimForm` draws its own frame; other forms need a window handle, so the call does nothing
   // before one exists.
   SlimForm slim=form as SlimForm; if(slim!=null){slim.SetFrame(border,caption,text);return;} if(!form.IsHandleCreated)return;
   try {int b=ColorTranslator.ToWin32(border),c=ColorTranslator.ToWin32(caption),t=ColorTranslator.ToWin32(text);
    // Attributes 34, 35 and 36 set the border, caption and caption-text colors; the returned
    // result code is ignored, and a missing DLL or entry point is swallowed.
    DwmSetWindowAttribute(form.Handle,34,ref b,4);DwmSetWindowAttribute(form.Handle,35,ref c,4);DwmSetWindowAttribute(form.Handle,36,ref t,4);
   } catch(DllNotFoundException) {} catch(EntryPointNotFoundException) {}
  }
  internal static System.Windows.Forms.ToolStripMenuItem OpacityMenu(System.Windows.Forms.Form owner,string app,bool testing,string preferencesPath=null) {
   // `percent` is shared with the `apply` closure, so later clicks update the same value.
   string path=preferencesPath??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),app,"transparency.txt"); int percent=0;
   // A stored value is clamped to 0–50, and any read or parse failure leaves it at 0.
   if(!testing) { try { int n; if(int.TryParse(File.ReadAllText(path),out n)) percent=Math.Max(0,Math.Min(50,n)); } catch { } }
   // For example, 30 sets `Opacity` to 0.7 and checks only the item whose `Tag` is 30.
   System.Windows.Forms.ToolStripMenuItem root=new System.Windows.Forms.ToolStripMenuItem("창 투명도"); Action<int,bool> apply=delegate(int n,bool save){percent=Math.Max(0,Math.Min(50,n));owner.Opacity=1.0-percent/100.0;root.Text="창 투명도 · "+percent+"%";foreach(System.Windows.Forms.ToolStripMenuItem item in root.DropDownItems)item.Checked=(int)item.Tag==percent;
    if(save&&!testing) { try { Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllText(path,percent.ToString()); } catch { System.Windows.Forms.MessageBox.Show(owner,"투명도는 적용했지만 설정을 저장하지 못했습니다.","설정 저장"); } } };
   // `value` is copied per iteration so each click handler applies its own step.
   for(int i=0;i<=50;i+=10){int value=i;System.Windows.Forms.ToolStripMenuItem item=new System.Windows.Forms.ToolStripMenuItem(i==0?"0% · 불투명":i+"%");item.Tag=i;item.Click+=delegate{apply(value,true);};root.DropDownItems.Add(item);}
   // The initial apply does not save, so opening the menu never writes the file.
   apply(percent,false);return root;
  }
 }
}
