/*
 * Keeps the game folder in step with a signed file manifest before the game is started. Check
 * first replays any interrupted install through Recover. It then downloads the manifest and its
 * RSA signature, verifies them with an embedded public key, and queues each entry whose local file
 * differs in size or SHA-256. Install downloads the queued files into the state folder, backs up
 * current files, writes a journal, copies the new files in, and rolls back through Recover on
 * failure. The release, changes, busy and ready fields carry state between these steps and the
 * action button. Main holds an exclusive lock file for the whole run, and command-line switches
 * select check-only, update-only or normal mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The environment variable can override Endpoint. It is used as a plain prefix, so it needs a
/// trailing slash for "manifest.json" and "files/" to join correctly.
/// </summary>
class UpdateForm:Form{static readonly string Endpoint=Environment.GetEnvironmentVariable("UPDATE_ENDPOINT")??"https://renmetra.example/static/client-updates/v2/";readonly string root=AppDomain.CurrentDomain.BaseDirectory;
string State{get{return Path.Combine(root,".renmetra-update");}}string Journal{get{return Path.Combine(State,"pending.json");}}
readonly Label status=new Label{Left=24,Top=24,Width=500,Height=70};readonly ProgressBar progress=new ProgressBar{Left=24,Top=102,Width=490,Height=20};
readonly Button action=new Button{Left=300,Top=140,Width=130,Height=32,Text="Kiểm tra lại"};readonly Button cancel=new Button{Left=440,Top=140,Width=75,Height=32,Text="Đóng"};
/// <summary>
/// MaxJsonLength matches the 32 MiB cap that Check passes to Fetch for the manifest. Check sets
/// release and changes, and Install reads them, so Install depends on a completed check.
/// </summary>
readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=32*1024*1024};Release release;List<Entry> changes;bool busy,ready;
readonly bool checkOnly;
readonly bool updateOnly=Environment.GetCommandLineArgs().Contains("--update-only");
/// <summary>
/// The action button chooses by state: it launches when ready, installs when a checked release is
/// pending, and otherwise checks again. The FormClosing handler blocks closing while busy is set.
/// </summary>
public UpdateForm(bool check){checkOnly=check;Text="Tình Kiếm · Cập nhật trò chơi";ClientSize=new Size(540,195);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;Controls.AddRange(new Control[]{status,progress,action,cancel});cancel.Click+=(s,e)=>Close();action.Click+=async(s,e)=>{if(ready)Launch();else if(release!=null)await Install();else await Check();};Shown+=async(s,e)=>await Check();FormClosing+=(s,e)=>{if(busy)e.Cancel=true;};}
void SetBusy(bool value){busy=value;action.Enabled=!value;cancel.Enabled=!value;}
/// <summary>
/// Say and Percent are called from inside Task.Run, so they forward to the UI thread with Invoke.
/// </summary>
void Say(string value){if(InvokeRequired){Invoke(new Action<string>(Say),value);return;}status.Text=value;}
void Percent(int value){if(InvokeRequired){Invoke(new Action<int>(Percent),value);return;}progress.Value=Math.Max(0,Math.Min(100,value));}
/// <summary>
/// Returns lowercase hex without dashes, the form IsHash accepts, so manifest hashes compare with
/// plain string equality.
/// </summary>
string Hash(string file){using(SHA256 h=SHA256.Create())using(FileStream s=File.OpenRead(file))return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
static bool IsHash(string h){return h!=null&&h.Length==64&&h.All(c=>"0123456789abcdef".Contains(c));}
/// <summary>
/// Maps a relative, slash-separated manifest path to an absolute path under root. It rejects
/// backslashes, a leading slash, colons, and empty, dot or space-ending segments.
/// </summary>
string Target(string p){if(string.IsNullOrEmpty(p)||p.Contains("\\")||p.StartsWith("/")||p.Contains(":"))throw new Exception("Đường dẫn cập nhật không hợp lệ.");
var parts=p.Split('/');if(parts.Any(s=>s=="."||s==".."||s.Length==0||s.EndsWith(".")||s.EndsWith(" ")))throw new Exception("Đường dẫn cập nhật không hợp lệ.");
// Refuses user data: anything under user/, the updater state folder or the AutoPK config folder,
// any plugincfg.ini, and a top-level config.ini.
var lower=p.ToLowerInvariant();if(parts.Any(part=>part.IndexOfAny(Path.GetInvalidFileNameChars())>=0)||lower.StartsWith("user/")||lower.StartsWith(".renmetra-update/")||lower.StartsWith("jxsj2auto/config/")||lower.EndsWith("/plugincfg.ini")||lower=="config.ini"||lower=="plugincfg.ini")throw new Exception("Không cập nhật dữ liệu cá nhân: "+p);
var full=Path.GetFullPath(Path.Combine(root,p.Replace('/',Path.DirectorySeparatorChar)));
if(string.Equals(full,Assembly.GetExecutingAssembly().Location,StringComparison.OrdinalIgnoreCase))throw new Exception("Không thể thay chương trình updater đang chạy.");
// Checking the prefix after GetFullPath catches any path that still resolves outside root.
if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new Exception("Đường dẫn không an toàn.");
// Walks up from the target toward root, and throws if any existing component is a reparse point,
// so a write never follows a link.
var cur=full;while(cur.Length>=root.TrimEnd('\\').Length){if(File.Exists(cur)||Directory.Exists(cur))if((File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new Exception("Không hỗ trợ thư mục liên kết: "+p);cur=Path.GetDirectoryName(cur);if(cur==null)break;}return full;}
/// <summary>
/// Buffers the whole response in memory and throws once more than max bytes arrive. For example,
/// with max 8192 a 9000-byte signature fails during the read. Redirects are off, and any status
/// other than 200 is an error.
/// </summary>
byte[] Fetch(string url,int max){var r=(HttpWebRequest)WebRequest.Create(url);r.Timeout=30000;r.ReadWriteTimeout=30000;r.AllowAutoRedirect=false;using(var resp=(HttpWebResponse)r.GetResponse())using(var st=resp.GetResponseStream())using(var m=new MemoryStream()){if(resp.StatusCode!=HttpStatusCode.OK)throw new Exception("Máy chủ cập nhật chưa sẵn sàng.");var b=new byte[64*1024];int n;while((n=st.Read(b,0,b.Length))>0){if(m.Length+n>max)throw new Exception("Dữ liệu cập nhật quá lớn.");m.Write(b,0,n);}return m.ToArray();}}
/// <summary>
/// Requires exactly expected bytes: an excess throws inside the loop and a shortfall throws after
/// it. FileMode.Create truncates any earlier partial file.
/// </summary>
void DownloadFile(string url,string destination,long expected){var r=(HttpWebRequest)WebRequest.Create(url);r.Timeout=30000;r.ReadWriteTimeout=60000;r.AllowAutoRedirect=false;using(var resp=(HttpWebResponse)r.GetResponse())using(var st=resp.GetResponseStream())using(var output=new FileStream(destination,FileMode.Create,FileAccess.Write,FileShare.None)){if(resp.StatusCode!=HttpStatusCode.OK)throw new Exception("Máy chủ cập nhật chưa sẵn sàng.");var b=new byte[1024*1024];long total=0;int n;while((n=st.Read(b,0,b.Length))>0){total+=n;if(total>expected)throw new Exception("Kích thước file không hợp lệ.");output.Write(b,0,n);}if(total!=expected)throw new Exception("Tải file chưa hoàn tất. Hãy thử lại.");}}
/// <summary>
/// Runs before every check and install. A journal left by an interrupted install means game files
/// may be mixed, so it is replayed. A true value restores the backup copy; a false value deletes
/// the file the update added. The journal is removed only after every entry succeeds.
/// </summary>
void Recover(){if(!File.Exists(Journal))return;if(CoreRunning())throw new Exception("Hãy thoát game để khôi phục bản cập nhật chưa hoàn tất.");var lastState=json.Deserialize<Dictionary<string,bool>>(File.ReadAllText(Journal));foreach(var q in lastState){var t=Target(q.Key);var src=Path.Combine(State,"backup",q.Key.Replace('/',Path.DirectorySeparatorChar));if(q.Value){if(!File.Exists(src))throw new Exception("Thiếu bản khôi phục: "+q.Key);Directory.CreateDirectory(Path.GetDirectoryName(t));File.Copy(src,t,true);}else if(File.Exists(t))File.Delete(t);}File.Delete(Journal);}
/// <summary>
/// ready and release are cleared first, so a failed check leaves the button on checking again.
/// </summary>
async Task Check(){SetBusy(true);ready=false;release=null;Say("Đang kiểm tra phiên bản…");
try{await Task.Run(()=>{
// The ticks query parameter gives each request a distinct URL. The signature covers the raw bytes,
// so they are verified before any JSON is parsed.
Recover();byte[] raw=Fetch(Endpoint+"manifest.json?t="+DateTime.UtcNow.Ticks,32*1024*1024);byte[] sig=Fetch(Endpoint+"manifest.sig?t="+DateTime.UtcNow.Ticks,8192);using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;using(var k=new StreamReader(typeof(UpdateForm).Assembly.GetManifestResourceStream("public-key.xml"))){rsa.FromXmlString(k.ReadToEnd());}if(!rsa.VerifyData(raw,CryptoConfig.MapNameToOID("SHA256"),sig))throw new Exception("Chữ ký bản cập nhật không hợp lệ.");}Release r=json.Deserialize<Release>(Encoding.UTF8.GetString(raw));
if(r==null||r.schema!=1||string.IsNullOrWhiteSpace(r.version)||r.files==null||r.files.Length==0||r.files.Length>100000)throw new Exception("Danh sách cập nhật không hợp lệ.");
var all=new HashSet<string>(StringComparer.OrdinalIgnoreCase);changes=new List<Entry>();
// Each entry's path, case-insensitive uniqueness, hash form and size (0 to 8 GiB) are checked. A
// file is queued if it is missing or differs in length or hash, and the length test comes first so
// the file is hashed only when needed.
foreach(var e in r.files){var t=Target(e.path);if(!all.Add(e.path)||!IsHash(e.sha256)||e.size<0||e.size>8L*1024*1024*1024)throw new Exception("Thông tin file không hợp lệ.");if(!File.Exists(t)||new FileInfo(t).Length!=e.size||Hash(t)!=e.sha256)changes.Add(e);}
// Launch starts game.exe, so a manifest without it is rejected.
if(!all.Contains("game.exe"))throw new Exception("Bản cập nhật thiếu chương trình game.");release=r;});
// Check-only mode records the result and closes without installing.
if(checkOnly){File.WriteAllText(Path.Combine(State,"check-result.txt"),"OK "+release.version+" changed="+changes.Count);SetBusy(false);Close();return;}
if(changes.Count==0){SetBusy(false);Ready();return;}
if(updateOnly){SetBusy(false);await Install();return;}
Say("Có phiên bản "+release.version+" ("+changes.Count+" file).\nCần cập nhật xong trước khi vào game.");action.Text="Cập nhật ngay";}
catch(Exception e){release=null;Say("Không thể kiểm tra cập nhật.\n"+e.Message);action.Text="Thử lại";if(checkOnly){Directory.CreateDirectory(State);File.WriteAllText(Path.Combine(State,"check-result.txt"),"ERROR "+e.Message);SetBusy(false);Close();}}
finally{SetBusy(false);}}
/// <summary>
/// In update-only mode, reaching Ready means the work is done, so Launch writes a result file
/// instead of starting the game.
/// </summary>
void Ready(){if(updateOnly){Launch();return;}
ready=true;Say("Đã cập nhật phiên bản "+release.version+".\nBạn có thể vào game.");action.Text="Vào game";}
/// <summary>
/// The running-game test comes before SetBusy, so the buttons stay enabled for a retry.
/// </summary>
async Task Install(){if(CoreRunning()){Say("Hãy thoát các cửa sổ game trước khi cập nhật, rồi bấm thử lại.");return;}SetBusy(true);
try{await Task.Run(()=>{
Directory.CreateDirectory(State);Recover();int done=0;
// Downloads are named by hash, so a file left by an earlier attempt with the right size and hash
// is reused. Progress fills to 80% over the downloads: 3 of 4 done gives 60.
foreach(var e in changes){Say("Đang tải "+(++done)+"/"+changes.Count+": "+e.path);string p=Path.Combine(State,e.sha256+".download");
if(!File.Exists(p)||new FileInfo(p).Length!=e.size||Hash(p)!=e.sha256)DownloadFile(Endpoint+"files/"+e.sha256,p,e.size);
if(new FileInfo(p).Length!=e.size||Hash(p)!=e.sha256)throw new Exception("File tải về không toàn vẹn: "+e.path);Percent(done*80/changes.Count);}
// Each journal value records whether the file existed. True means a backup exists to restore, and
// false means the update creates the file and recovery deletes it.
var lastState=new Dictionary<string,bool>();
foreach(var e in changes){string t=Target(e.path),b=Path.Combine(State,"backup",e.path.Replace('/',Path.DirectorySeparatorChar));
lastState[e.path]=File.Exists(t);if(File.Exists(t)){Directory.CreateDirectory(Path.GetDirectoryName(b));File.Copy(t,b,true);}}
// The game is checked once more just before any file is replaced. The journal is written to a
// temporary name and then moved, so a partial write is never read as pending.json.
if(CoreRunning())throw new Exception("Hãy thoát game trước khi thay file.");File.WriteAllText(Journal+".tmp",json.Serialize(lastState));File.Move(Journal+".tmp",Journal);
// Each copied file is hashed again. Any failure restores the backups through Recover and rethrows,
// and the journal is deleted only after every file checks out.
try{foreach(var e in changes){string t=Target(e.path);Directory.CreateDirectory(Path.GetDirectoryName(t));File.Copy(Path.Combine(State,e.sha256+".download"),t,true);if(Hash(t)!=e.sha256)throw new Exception("Không xác minh được file đã cài: "+e.path);}File.Delete(Journal);}catch{Recover();throw;}
File.WriteAllText(Path.Combine(State,"version.txt"),release.version);Percent(100);});SetBusy(false);Ready();}
catch(Exception e){Say("Cập nhật chưa hoàn tất.\n"+e.Message);action.Text="Thử cập nhật lại";}
finally{SetBusy(false);}}
bool CoreRunning(){return Process.GetProcessesByName("game").Any()||Process.GetProcessesByName("game-core").Any();}
void Launch(){if(updateOnly){File.WriteAllText(Path.Combine(State,"install-result.txt"),"OK "+release.version);Close();return;}
// Forwards the updater's arguments except --check-only, quoting each and escaping inner quotes:
// a"b becomes "a\"b".
try{Process.Start(new ProcessStartInfo(Path.Combine(root,"game.exe")){WorkingDirectory=root,Arguments=string.Join(" ",Environment.GetCommandLineArgs().Skip(1).Where(a=>a!="--check-only").Select(a=>"\""+a.Replace("\"","\\\"")+"\"")),UseShellExecute=false});Close();}
catch(Exception e){Say("Không mở được game: "+e.Message);release=null;ready=false;action.Text="Kiểm tra lại";}}

[STAThread]static void Main(string[] args){
ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
try{
// If the AutoPK folder exists, its config subfolder is created, and the updater stops before
// showing the form if either folder is a reparse point.
string autopkRoot=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"jxsj2Auto");
if(Directory.Exists(autopkRoot)){
    string config=Path.Combine(autopkRoot,"config");
    if((File.GetAttributes(autopkRoot)&FileAttributes.ReparsePoint)!=0||(Directory.Exists(config)&&(File.GetAttributes(config)&FileAttributes.ReparsePoint)!=0))throw new IOException("Thư mục AutoPK là liên kết.");
    Directory.CreateDirectory(config);
}
}catch(Exception e){MessageBox.Show("Không tạo được thư mục cấu hình AutoPK: "+e.Message,"Tình Kiếm");return;}
Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,".renmetra-update"));
// FileShare.None on the lock file makes a second instance fail with IOException. The lock is held
// until Application.Run returns.
try{using(new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,".renmetra-update","lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
{Application.Run(new UpdateForm(args.Contains("--check-only")));}}catch(IOException){MessageBox.Show("Một cửa sổ cập nhật đang chạy. Hãy chờ cửa sổ đó hoàn tất.","Tình Kiếm");}}
}
