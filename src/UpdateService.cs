namespace CameraPrompter;
using System;using System.IO;using System.Linq;using System.Net.Http;using System.Reflection;using System.Threading;using System.Threading.Tasks;using System.Web.Script.Serialization;
/// <summary>
/// One release of the update feed. The field names are the feed's JSON names.
/// </summary>
public sealed class PrompterRelease{
 public string version,downloadUrl,sha256;public long bytes;
 /// <summary>
 /// True when version is above the running program's own file version. Not part of the JSON.
 /// </summary>
 [ScriptIgnore]public bool IsNewer=>new Version(UpdateService.NormalizeVersion(version))>new Version(UpdateService.NormalizeVersion(typeof(PrompterRelease).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version));
}
/// <summary>
/// What the helper copy needs to replace Target: Parent is the process it waits for.
/// </summary>
public sealed class UpdatePlan{public int Parent{get;set;}public string Target{get;set;}public string OriginalHash{get;set;}public string NewHash{get;set;}public string Version{get;set;}public string[] OpenFiles{get;set;}}
public static class UpdateService{
 /// <summary>
 /// Missing parts count as 0, so "1.2" and "1.2.0.0" both give "1.2.0.0".
 /// </summary>
 public static string NormalizeVersion(string value){if(!Version.TryParse((value??"").Trim(),out var v))throw new InvalidDataException("Неверный номер версии: "+value);return new Version(v.Major,v.Minor,Math.Max(0,v.Build),Math.Max(0,v.Revision)).ToString();}
 /// <summary>
 /// Only an absolute http or https address, 64 hex characters of SHA-256 and a positive size pass.
 /// </summary>
 public static PrompterRelease Parse(string json){var release=new JavaScriptSerializer().Deserialize<PrompterRelease>(json)??throw new InvalidDataException("Описание обновления пусто.");NormalizeVersion(release.version);if(!Uri.TryCreate(release.downloadUrl,UriKind.Absolute,out var url)||(url.Scheme!=Uri.UriSchemeHttp&&url.Scheme!=Uri.UriSchemeHttps))throw new InvalidDataException("Неверный адрес загрузки обновления.");if(release.sha256==null||release.sha256.Length!=64||!release.sha256.All(Uri.IsHexDigit))throw new InvalidDataException("Неверная контрольная сумма обновления.");if(release.bytes<=0)throw new InvalidDataException("Неверный размер обновления.");return release;}
 /// <summary>
 /// Redirects are off, as in UpdateInstaller.DownloadAsync, so a 3xx answer fails.
 /// </summary>
 public static async Task<PrompterRelease> CheckAsync(string feed,CancellationToken cancel){using(var handler=new HttpClientHandler{AllowAutoRedirect=false})using(var client=new HttpClient(handler))using(var response=await client.GetAsync(feed,cancel).ConfigureAwait(false)){response.EnsureSuccessStatusCode();return Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));}}
}
