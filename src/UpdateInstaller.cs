/*
 * Downloads, verifies and installs a new version of the running executable. DownloadAsync streams
 * a size-limited archive into a fresh staging folder. ExtractVerified checks the archive hash,
 * writes its single Суфлёр.exe as next.exe and passes it to VerifyExecutable. PrepareWorker writes
 * plan.json and starts a copy of the current executable with --apply-update. Apply runs in that
 * copy, waits for the original to exit and swaps files through ReplaceAndStart. The two processes
 * coordinate only through marker files in the stage folder.
 */
namespace CameraPrompter;
using System;using System.Diagnostics;using System.IO;using System.IO.Compression;using System.Linq;using System.Net;using System.Net.Http;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Security.Cryptography.X509Certificates;using System.Threading;using System.Threading.Tasks;using System.Web.Script.Serialization;using System.Windows.Forms;
public static class UpdateInstaller{
 /// <summary>
 /// MaxArchive is 64 MiB (67108864 bytes). Publisher is compared case-insensitively with the
 /// signing certificate's thumbprint.
 /// </summary>
 public const long MaxArchive=67108864;public const string Publisher="4A91410BBC059BAFF934133F58DBF1922178AAE2";
 /// <summary>
 /// Produces 64 lowercase hex characters with no dashes. Apply compares these strings ordinally, so
 /// both sides must come from this method.
 /// </summary>
 public static string Hash(string file){using(var f=File.OpenRead(file))using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Each of three checks throws InvalidDataException. WinVerifyTrust must return 0, the signer's
 /// thumbprint must equal Publisher, and the version resource must name Суфлёр with a normalized
 /// FileVersion equal to the expected one. TrustFile goes into unmanaged memory because TrustData
 /// refers to it by pointer. The finally frees its marshalled string with DestroyStructure before
 /// releasing the block.
 /// </summary>
 public static void VerifyExecutable(string file,string version){var data=new TrustFile{Size=(uint)Marshal.SizeOf(typeof(TrustFile)),Path=file};var ptr=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));try{Marshal.StructureToPtr(data,ptr,false);var trust=new TrustData{Size=(uint)Marshal.SizeOf(typeof(TrustData)),UI=2,Choice=1,File=ptr};var action=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");if(WinVerifyTrust(new IntPtr(-1),ref action,ref trust)!=0)throw new InvalidDataException("Подпись программы не прошла проверку Windows.");using(var certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(file))){if(!string.Equals(certificate.Thumbprint,Publisher,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Обновление подписано другим разработчиком.");}var info=FileVersionInfo.GetVersionInfo(file);if(info.ProductName!="Суфлёр"||UpdateService.NormalizeVersion(info.FileVersion)!=UpdateService.NormalizeVersion(version))throw new InvalidDataException("Версия или название программы в архиве не совпадает с обновлением.");}finally{Marshal.DestroyStructure(ptr,typeof(TrustFile));Marshal.FreeHGlobal(ptr);}}
 /// <summary>
 /// The release is serialized to JSON and passed to UpdateService.Parse, whose result is discarded.
 /// Redirects are refused and the transfer is capped at five minutes. The body must match
 /// release.bytes exactly: a declared Content-Length, the running total and the final total are
 /// each checked. Progress is total*100/bytes, so 32768 of 65536 bytes reports 50. With bytes of 0,
 /// any data throws before the division. Any failure cleans the stage and rethrows.
 /// </summary>
 public static async Task<string> DownloadAsync(PrompterRelease release,IProgress<int> progress,CancellationToken cancel){UpdateService.Parse(new JavaScriptSerializer().Serialize(release));if(!release.IsNewer||release.bytes>MaxArchive)throw new InvalidDataException("Неподходящая версия или размер обновления.");var stage=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PellatecStudio","Teleprompter","packages",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);var archive=Path.Combine(stage,"release.zip");try{using(var linked=CancellationTokenSource.CreateLinkedTokenSource(cancel)){linked.CancelAfter(TimeSpan.FromMinutes(5));using(var handler=new HttpClientHandler{AllowAutoRedirect=false})using(var client=new HttpClient(handler))using(var response=await client.GetAsync(release.downloadUrl,HttpCompletionOption.ResponseHeadersRead,linked.Token).ConfigureAwait(false)){response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=release.bytes)throw new InvalidDataException("Размер скачивания не совпадает с опубликованным.");using(var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var output=new FileStream(archive,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){var buffer=new byte[65536];long total=0;int read;while((read=await stream.ReadAsync(buffer,0,buffer.Length,linked.Token).ConfigureAwait(false))>0){total+=read;if(total>release.bytes)throw new InvalidDataException("Архив превышает ожидаемый размер.");await output.WriteAsync(buffer,0,read,linked.Token).ConfigureAwait(false);progress.Report((int)(total*100/release.bytes));}if(total!=release.bytes)throw new InvalidDataException("Архив скачан не полностью.");}}}cancel.ThrowIfCancellationRequested();await Task.Run(()=>ExtractVerified(archive,stage,release),cancel).ConfigureAwait(false);return stage;}catch{CleanupStage(stage);throw;}}
 /// <summary>
 /// Length and hash are checked again before the zip is opened. The archive must hold exactly one
 /// entry named Суфлёр.exe and at most 20 entries overall. That entry's uncompressed size must be
 /// between 1 byte and 32 MiB. Only that entry is written out.
 /// </summary>
 public static void ExtractVerified(string archive,string stage,PrompterRelease release){if(new FileInfo(archive).Length!=release.bytes||!string.Equals(Hash(archive),release.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Контрольная сумма обновления не совпадает. Установка отменена.");using(var zip=ZipFile.OpenRead(archive)){var entries=zip.Entries.Where(e=>e.FullName=="Суфлёр.exe").ToArray();if(entries.Length!=1||zip.Entries.Count>20||entries[0].Length<=0||entries[0].Length>33554432)throw new InvalidDataException("Неверное содержимое архива обновления.");var executable=Path.Combine(stage,"next.exe");using(var input=entries[0].Open())using(var output=File.Create(executable))input.CopyTo(output);VerifyExecutable(executable,release.version);}}
 /// <summary>
 /// Creating and deleting a probe file fails early if the install folder is not writable. The plan
 /// records this process id and both hashes so Apply can detect later changes. The worker runs as a
 /// copy so the original executable can be replaced. Polling runs 150 times at 100 ms, about 15
 /// seconds. An error.txt found while polling becomes the exception message.
 /// </summary>
 public static async Task<string> PrepareWorker(string stage,PrompterRelease release,string[] files){var executable=Application.ExecutablePath;var directory=Path.GetDirectoryName(executable);var probe=Path.Combine(directory,".prompter-write-"+Guid.NewGuid().ToString("N"));using(File.Create(probe)){}File.Delete(probe);int parent;using(var current=Process.GetCurrentProcess())parent=current.Id;var plan=new UpdatePlan{Parent=parent,Target=executable,OriginalHash=Hash(executable),NewHash=Hash(Path.Combine(stage,"next.exe")),Version=release.version,OpenFiles=files};var planPath=Path.Combine(stage,"plan.json");File.WriteAllText(planPath,new JavaScriptSerializer().Serialize(plan));var copy=Path.Combine(stage,"updater.exe");File.Copy(executable,copy);var startInfo=new ProcessStartInfo(copy,"--apply-update "+Quote(planPath)){UseShellExecute=false,CreateNoWindow=true};using(Process.Start(startInfo)){}for(int i=0;i<150;i++){if(File.Exists(Path.Combine(stage,"ready")))return planPath;if(File.Exists(Path.Combine(stage,"error.txt")))throw new IOException(File.ReadAllText(Path.Combine(stage,"error.txt")));await Task.Delay(100);}throw new IOException("Не удалось запустить установку. Суфлёр остаётся открытым.");}
 /// <summary>
 /// Before writing ready, the target path must be rooted, both hashes must match the plan, next.exe
 /// must pass verification, and the plan's process must be running the target. It then waits up to
 /// two minutes for that process to exit and returns silently unless a go marker exists. Hashes and
 /// signature are rechecked after the wait. Errors are written to error.txt and shown in a message
 /// box. Once committed is set, a failure restarts the original if its hash is unchanged.
 /// </summary>
 public static void Apply(string planPath){var stage=Path.GetDirectoryName(Path.GetFullPath(planPath));UpdatePlan plan=null;bool committed=false;try{plan=new JavaScriptSerializer().Deserialize<UpdatePlan>(File.ReadAllText(planPath));var next=Path.Combine(stage,"next.exe");if(!Path.IsPathRooted(plan.Target)||!File.Exists(plan.Target)||Hash(plan.Target)!=plan.OriginalHash||Hash(next)!=plan.NewHash)throw new IOException("Файлы программы изменились. Обновление отменено.");VerifyExecutable(next,plan.Version);var parent=Process.GetProcessById(plan.Parent);try{if(!string.Equals(parent.MainModule.FileName,plan.Target,StringComparison.OrdinalIgnoreCase))throw new IOException("Неверный процесс Суфлёра.");File.WriteAllText(Path.Combine(stage,"ready"),"ready");if(!parent.WaitForExit(120000)||!File.Exists(Path.Combine(stage,"go")))return;committed=true;}finally{parent.Dispose();}if(Hash(next)!=plan.NewHash)throw new IOException("Пакет изменился во время установки.");VerifyExecutable(next,plan.Version);if(Hash(plan.Target)!=plan.OriginalHash)throw new IOException("Версия программы изменилась во время установки.");var backup=plan.Target+".previous-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+".bak";ReplaceAndStart(next,plan.Target,backup,()=>Process.Start(new ProcessStartInfo(plan.Target,string.Join(" ",(plan.OpenFiles??new string[0]).Select(Quote))){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(plan.Target)}));File.WriteAllText(Path.Combine(stage,"installed"),plan.Version);try{File.Delete(next);File.Delete(Path.Combine(stage,"release.zip"));}catch{}}catch(Exception ex){try{File.WriteAllText(Path.Combine(stage,"error.txt"),ex.Message);}catch{}if(committed&&plan!=null){try{if(Hash(plan.Target)==plan.OriginalHash)Process.Start(new ProcessStartInfo(plan.Target,string.Join(" ",(plan.OpenFiles??new string[0]).Select(Quote))){UseShellExecute=true});}catch{}}MessageBox.Show("Не удалось установить обновление. Предыдущая программа сохранена.\n\n"+ex.Message,"Обновление Суфлёра",MessageBoxButtons.OK,MessageBoxIcon.Error);}}
 /// <summary>
 /// The candidate is copied beside the target, and File.Replace moves it over the target while
 /// keeping the old file as backup. A null process, or one that exits within two seconds, counts as
 /// failure. After the swap, a failure puts the backup back over the target. The finally deletes
 /// the candidate only if the replace did not consume it.
 /// </summary>
 public static void ReplaceAndStart(string next,string target,string backup,Func<Process> start){var candidate=target+".update-"+Guid.NewGuid().ToString("N");bool moved=false;try{File.Copy(next,candidate);File.Replace(candidate,target,backup);moved=true;using(var process=start())if(process==null||process.WaitForExit(2000))throw new IOException("Новая версия не смогла запуститься.");}catch{if(moved)File.Replace(backup,target,null);throw;}finally{if(File.Exists(candidate))File.Delete(candidate);}}
 /// <summary>
 /// Embedded double quotes are removed rather than escaped before wrapping.
 /// </summary>
 public static string Quote(string value){return "\""+value.Replace("\"","")+"\"";}
 /// <summary>
 /// Errors on each file are ignored. The stage folder and its other markers remain.
 /// </summary>
 public static void CleanupStage(string stage){foreach(var item in new[]{"release.zip","next.exe"})try{File.Delete(Path.Combine(stage,item));}catch{}}
 /// <summary>
 /// Sequential Unicode layout makes Path marshal as a wide-string pointer. Field order must stay as
 /// is for the native call.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct TrustFile{public uint Size;[MarshalAs(UnmanagedType.LPWStr)]public string Path;public IntPtr Handle;public IntPtr Subject;}
 /// <summary>
 /// Passed by ref to WinVerifyTrust, so field order and types must keep their native layout.
 /// </summary>
 struct TrustData{public uint Size;public IntPtr Policy,SIP;public uint UI,Revocation,Choice;public IntPtr File;public uint State;public IntPtr StateData;public IntPtr URL;public uint Flags,Context;}
 /// <summary>
 /// VerifyExecutable treats any nonzero result as failure.
 /// </summary>
 [DllImport("wintrust.dll",ExactSpelling=true)]static extern int WinVerifyTrust(IntPtr window,ref Guid action,ref TrustData data);
}
