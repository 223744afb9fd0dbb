using System; using System.IO; using System.IO.Compression; using System.Linq; using System.Windows.Forms;
namespace BeltaRel {
 /// <summary>
 /// Renames a set of pictures in one go: numbered copies into a folder, or into one ZIP. The
 /// originals are only read.
 /// </summary>
 static class BatchFiles {
  /// <summary>
  /// The number has at least two digits and the extension is the original's in lower case:
  /// ("main",1,"x.JPG") gives "main01.jpg". Engine.Name refuses a prefix with "..", a path
  /// separator or a character Windows forbids in file names.
  /// </summary>
  public static string Name(string prefix,int number,string originalName){return Path.ChangeExtension(Engine.Name(prefix,number,2,false),Path.GetExtension(originalName).ToLowerInvariant());}
  /// <summary>
  /// Errors are shown by the viewer's menu guard, which runs this.
  /// </summary>
  public static void Run(IWin32Window owner,bool zip){
   string[] files;using(OpenFileDialog d=new OpenFileDialog{Multiselect=true,Title="이름을 바꿀 이미지 선택",Filter="이미지|*.jpg;*.jpeg;*.png;*.bmp;*.webp"}){if(d.ShowDialog(owner)!=DialogResult.OK)return;files=d.FileNames;}
   string prefix;int start;using(Form d=ViewerWindow.Dialog("파일명 일괄 변경",380,170)){var text=new TextBox{Left=135,Top=20,Width=150,Text="main"};d.Controls.Add(new Label{Text="파일명 앞부분",Left=20,Top=24,Width=110});d.Controls.Add(text);var number=ViewerWindow.Number(d,"시작 번호",20,64,1,999999,1);if(d.ShowDialog(owner)!=DialogResult.OK)return;prefix=text.Text.Trim();start=(int)number.Value;}
   string target;if(zip){using(SaveFileDialog d=new SaveFileDialog{Filter="ZIP 압축|*.zip",FileName=prefix+".zip",OverwritePrompt=false}){if(d.ShowDialog(owner)!=DialogResult.OK)return;target=d.FileName;}}
   else using(FolderBrowserDialog d=new FolderBrowserDialog{Description="이름을 바꾼 복사본을 저장할 폴더 선택"}){if(d.ShowDialog(owner)!=DialogResult.OK)return;target=d.SelectedPath;}
   Save(files,prefix,start,target,zip);MessageBox.Show(owner,files.Length+"개 파일을 저장했습니다. 원본은 그대로입니다.\n"+target,"파일명 일괄 변경");}
  /// <summary>
  /// Every name is made, and so checked, before anything is written. Nothing is overwritten: a
  /// name already in the folder is refused before the first copy, and ZipFile.Open in Create mode
  /// refuses an existing archive.
  /// </summary>
  internal static void Save(string[] files,string prefix,int start,string target,bool zip){string[] names=files.Select((f,i)=>Name(prefix,start+i,f)).ToArray();
   if(zip){using(ZipArchive archive=ZipFile.Open(target,ZipArchiveMode.Create))for(int i=0;i<files.Length;i++)archive.CreateEntryFromFile(files[i],names[i]);return;}
   string taken=names.FirstOrDefault(n=>File.Exists(Path.Combine(target,n)));if(taken!=null)throw new IOException("같은 이름의 파일이 이미 있습니다: "+taken);
   for(int i=0;i<files.Length;i++)File.Copy(files[i],Path.Combine(target,names[i]),false);}
 }
}
