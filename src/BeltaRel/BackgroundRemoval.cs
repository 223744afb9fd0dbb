using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
namespace BeltaRel
{
 internal static class BackgroundRemoval
 {
  const int Side=1024; // ISNet's fixed input size
  static readonly object gate=new object(); static InferenceSession session;
  /// <summary>
  /// BGRA bytes packed at exactly Width*4 per row, whatever the bitmap's own stride or format.
  /// </summary>
  public static byte[] ReadPixels(Bitmap bitmap)
  {
   int width=bitmap.Width,height=bitmap.Height,row=width*4;var bytes=new byte[row*height];
   var data=bitmap.LockBits(new Rectangle(0,0,width,height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
   // Row by row, because the locked stride may carry padding that callers must not see.
   try{for(int y=0;y<height;y++)Marshal.Copy(IntPtr.Add(data.Scan0,y*data.Stride),bytes,y*row,row);}
   finally{bitmap.UnlockBits(data);}
   return bytes;
  }
  public static Bitmap Remove(Bitmap source)
  {
   string model=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ai","isnet.onnx");
   if(!File.Exists(model))throw new FileNotFoundException("배경 제거 AI 모델 파일이 없습니다. 프로그램 폴더의 ai\\isnet.onnx를 확인하세요.\n"+model,model);
   // Loading the 88 MB model takes about a second, so the session is kept for later pictures;
   // Run itself is safe to call from several threads.
   lock(gate)session??=new InferenceSession(model);
   int width=source.Width,height=source.Height;var pixels=ReadPixels(source);
   var input=new DenseTensor<float>(new[]{1,3,Side,Side});var planes=input.Buffer.Span;
   Axis(width,Side,out var sx0,out var sx1,out var sxt);Axis(height,Side,out var sy0,out var sy1,out var syt);
   for(int y=0;y<Side;y++)for(int x=0;x<Side;x++)
   {
    int a=(sy0[y]*width+sx0[x])*4,b=(sy0[y]*width+sx1[x])*4,c=(sy1[y]*width+sx0[x])*4,d=(sy1[y]*width+sx1[x])*4;
    // Planes are R, G, B while the bytes are B, G, R, A.
    for(int k=0;k<3;k++)
    {
     float p0=pixels[a+2-k],p1=pixels[b+2-k],p2=pixels[c+2-k],p3=pixels[d+2-k],top=p0+(p1-p0)*sxt[x],bottom=p2+(p3-p2)*sxt[x];
     planes[k*Side*Side+y*Side+x]=(top+(bottom-top)*syt[y]-128)/256;
    }
   }
   // The graph also exposes its side outputs and feature maps (one is 64×512×512); naming only
   // "output" keeps ONNX Runtime from handing all of them back.
   float[] mask;
   using(var results=session.Run(new[]{NamedOnnxValue.CreateFromTensor("input",input)},new[]{"output"}))mask=results.First(r=>r.Name=="output").AsTensor<float>().ToDenseTensor().Buffer.ToArray();
   Axis(Side,width,out var mx0,out var mx1,out var mxt);Axis(Side,height,out var my0,out var my1,out var myt);
   for(int y=0;y<height;y++)for(int x=0;x<width;x++)
   {
    float m0=mask[my0[y]*Side+mx0[x]],m1=mask[my0[y]*Side+mx1[x]],m2=mask[my1[y]*Side+mx0[x]],m3=mask[my1[y]*Side+mx1[x]],top=m0+(m1-m0)*mxt[x],bottom=m2+(m3-m2)*mxt[x];
    pixels[(y*width+x)*4+3]=(byte)(Math.Max(0,Math.Min(1,top+(bottom-top)*myt[y]))*255+0.5f);
   }
   var result=new Bitmap(width,height,PixelFormat.Format32bppArgb);
   var data=result.LockBits(new Rectangle(0,0,width,height),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);
   try{for(int y=0;y<height;y++)Marshal.Copy(pixels,y*width*4,IntPtr.Add(data.Scan0,y*data.Stride),width*4);}
   finally{result.UnlockBits(data);}
   return result;
  }
  /// <summary>
  /// Bilinear taps along one axis, computed once per column or row instead of once per pixel:
  /// destination pixel centres map onto the source grid and clamp at the edges, so the border
  /// does not fade. Example: 600 to 1024 maps x 0 to 0.5*600/1024-0.5 = -0.21, clamped to 0.
  /// </summary>
  static void Axis(int from,int to,out int[] low,out int[] high,out float[] weight)
  {
   low=new int[to];high=new int[to];weight=new float[to];
   for(int i=0;i<to;i++){float s=Math.Max(0,Math.Min(from-1,(i+.5f)*from/to-.5f));low[i]=(int)s;high[i]=Math.Min(from-1,low[i]+1);weight[i]=s-low[i];}
  }
 }
}
