/*
 * Checks a server for a newer release, downloads it into a per-update staging folder, and swaps it
 * in for the running executable. FetchLatestManifestAsync and ParseManifest accept a release only
 * when its payload verifies against the embedded ECDSA key and its fields match a strict shape.
 * DownloadUpdateAsync streams the file while checking its size and SHA-256, then saves the signed
 * envelope beside it. StageUpdate writes a plan and launches the staged file with --apply-update.
 * That process runs ApplyUpdateSafely, which rechecks everything, waits for the old process,
 * replaces the target, and restarts it with --update-complete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Activation;
static class UpdateService{
 /// <summary>
 /// Base64 SubjectPublicKeyInfo imported by ParseManifest to verify manifest signatures.
 /// </summary>
 const string UpdatePublicKey="MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEehUhafoV0Bdb9e6WpGFJhP0+msjxO2ArnCaVSCPaSSiHzWWa64HQpCVni8HFA82H2ntuj8pZHfGcmOHI7v7tqg==";
 /// <summary>
 /// MaxManifestBytes caps both the downloaded manifest and the files read back from staging.
 /// </summary>
 const int MaxManifestBytes=16384;const string UpdaterFileName="VideoTools.Update.exe";static readonly Version currentVersion=typeof(UpdateService).Assembly.GetName().Version??new(0,0,0);
 [DllImport("user32.dll",EntryPoint="MessageBox",CharSet=CharSet.Unicode)]static extern int MessageBox(nint owner,string text,string caption,uint type);
 static string GetUpdatesDirectory()=>Path.Combine(global::ActivationMarkup.CloudService.DataDirectory,"updates");
 internal static Version GetCurrentVersion()=>currentVersion;
 public static async Task<ReleaseInfo?> FetchLatestManifestAsync(CancellationToken cancellationToken){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(TimeSpan.FromSeconds(12));using var response=await global::ActivationMarkup.CloudService.Http.GetAsync(new Uri(global::ActivationMarkup.CloudService.BaseUri,"updates/latest.json"),HttpCompletionOption.ResponseHeadersRead,timeout.Token);
 // Build is clamped because a two-part assembly version has Build -1, and 1.2 compares below
 // 1.2.0, which would offer 1.2.0 as an update. The whole envelope is parsed so its exact text can
 // be kept for re-verification.
 response.EnsureSuccessStatusCode();using var document=await global::ActivationMarkup.CloudService.ReadJsonAsync(response,MaxManifestBytes,timeout.Token);var latest=ParseManifest(document.RootElement.GetRawText());var installed=new Version(GetCurrentVersion().Major,GetCurrentVersion().Minor,Math.Max(0,GetCurrentVersion().Build));return latest.Version>installed?latest:null;}
 /// <summary>
 /// The signature covers the UTF-8 bytes of the payload string exactly as sent, so the payload
 /// stays a JSON string inside the envelope.
 /// </summary>
 internal static ReleaseInfo ParseManifest(string manifestJson){using var envelope=JsonDocument.Parse(manifestJson);var payload=envelope.RootElement.GetProperty("payload").GetString()??"";var signature=Convert.FromBase64String(envelope.RootElement.GetProperty("signature").GetString()??"");
  using var verifier=ECDsa.Create();verifier.ImportSubjectPublicKeyInfo(Convert.FromBase64String(UpdatePublicKey),out _);
  // Only the fixed 64-byte concatenation of r and s is accepted, and the length is checked before
  // verification.
  if(signature.Length!=64||!verifier.VerifyData(Encoding.UTF8.GetBytes(payload),signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new InvalidDataException("更新签名校验失败。");
  using var payloadDocument=JsonDocument.Parse(payload);var root=payloadDocument.RootElement;var versionText=root.GetProperty("version").GetString();var downloadPath=root.GetProperty("path").GetString()??"";var sha256=root.GetProperty("sha256").GetString()??"";var size=root.GetProperty("size").GetInt64();
  if(!Version.TryParse(versionText,out var version)||version.Build<0||version.ToString(3)!=versionText||downloadPath!="/download/"+versionText+"/VideoTools.exe"||sha256.Length!=64||sha256.Any(y=>!Uri.IsHexDigit(y))||size<1||size>2_000_000_000)throw new InvalidDataException("更新清单格式无效。");
  return new(version,downloadPath,sha256,size,manifestJson);}
 /// <summary>
 /// Returns the 32-hex-digit staging id rather than a path. The caller passes it to StageUpdate.
 /// </summary>
 public static async Task<string> DownloadUpdateAsync(ReleaseInfo release,IProgress<int> progress,CancellationToken cancellationToken)
 {var stagingId=Guid.NewGuid().ToString("N");var stagingDirectory=Directory.CreateDirectory(Path.Combine(GetUpdatesDirectory(),stagingId)).FullName;var updaterPath=Path.Combine(stagingDirectory,UpdaterFileName);try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(TimeSpan.FromMinutes(30));using var response=await global::ActivationMarkup.CloudService.Http.GetAsync(new Uri(global::ActivationMarkup.CloudService.BaseUri,release.DownloadPath),HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();
 // Content-Length is compared only when the server sends one. The read loop enforces the size in
 // every case.
 if(response.Content.Headers.ContentLength is { } contentLength&&contentLength!=release.Size)throw new InvalidDataException("更新文件长度与清单不符。");
 await using(var source=await response.Content.ReadAsStreamAsync(timeout.Token))await using(var destination=new FileStream(updaterPath,FileMode.CreateNew,FileAccess.Write,FileShare.None,131072,true))
 {using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[131072];long received=0;int lastPercent=-1;while(await source.ReadAsync(buffer,timeout.Token)is>0 and var read){received+=read;if(received>release.Size)throw new InvalidDataException("更新文件长度与清单不符。");await destination.WriteAsync(buffer.AsMemory(0,read),timeout.Token);hash.AppendData(buffer,0,read);var percent=(int)(100*received/release.Size);if(percent!=lastPercent){progress.Report(percent);lastPercent=percent;}}
  // This catches downloads that ended short of the declared size.
  if(received!=release.Size||!HashMatches(hash.GetHashAndReset(),release.Sha256))throw new InvalidDataException("更新文件的 SHA-256 校验失败。");}
 // The signed envelope is stored so ApplyUpdate can verify it again. Any failure, including
 // cancellation, deletes the staging folder before rethrowing.
 await File.WriteAllTextAsync(Path.Combine(stagingDirectory,"manifest.json"),release.ManifestJson,cancellationToken);return stagingId;}catch{RemoveStagingDirectory(stagingId);throw;}}
 /// <summary>
 /// A single-file build has an empty Assembly.Location. A location in the executable's own folder
 /// means a loose build, which is refused.
 /// </summary>
 public static void StageUpdate(string stagingId){if(!string.IsNullOrEmpty(typeof(UpdateService).Assembly.Location)&&string.Equals(Path.GetDirectoryName(typeof(UpdateService).Assembly.Location),Path.GetDirectoryName(Environment.ProcessPath),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("本地调试版本请通过下载页安装单文件版。");
  var target=Environment.ProcessPath??throw new InvalidOperationException("无法找到当前程序。");var stagingDirectory=GetStagingDirectory(stagingId);using var current=Process.GetCurrentProcess();
  // The start time in UTC ticks is recorded with the pid so ApplyUpdate can tell the original
  // process from a later one reusing the same pid.
  var plan=new Dictionary<string,object>{["target"]=target,["pid"]=current.Id,["started"]=current.StartTime.ToUniversalTime().Ticks};File.WriteAllText(Path.Combine(stagingDirectory,"plan.json"),JsonSerializer.Serialize(plan));using var updater=StartProcess(Path.Combine(stagingDirectory,UpdaterFileName),"--apply-update",stagingId);}
 /// <summary>
 /// Returns exit code 0 on success. On failure it shows an error message box and returns 1.
 /// </summary>
 public static int ApplyUpdateSafely(string stagingId){try{ApplyUpdate(stagingId);return 0;}catch(Exception error){MessageBox(0,"更新未完成。"+Environment.NewLine+error.Message,"视频工作台",0x10);return 1;}}
 /// <summary>
 /// This must run as the staged executable itself, and that executable's own version must equal the
 /// manifest version.
 /// </summary>
 static void ApplyUpdate(string stagingId){var stagingDirectory=GetStagingDirectory(stagingId);var updaterPath=Path.Combine(stagingDirectory,UpdaterFileName);if(!string.Equals(updaterPath,Environment.ProcessPath,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("更新程序路径无效。");var release=ParseManifest(ReadLimitedText(Path.Combine(stagingDirectory,"manifest.json")));if(release.Version!=new Version(GetCurrentVersion().Major,GetCurrentVersion().Minor,GetCurrentVersion().Build))throw new InvalidDataException("更新程序版本与清单不符。");
 // The file is hashed again from disk, since it may have changed after the download.
 using(var updaterStream=File.OpenRead(updaterPath))if(updaterStream.Length!=release.Size||!HashMatches(SHA256.HashData(updaterStream),release.Sha256))throw new InvalidDataException("更新程序的 SHA-256 校验失败。");
 using var planDocument=JsonDocument.Parse(ReadLimitedText(Path.Combine(stagingDirectory,"plan.json")));var root=planDocument.RootElement;var target=root.GetProperty("target").GetString()??"";
 // The target must be a fully qualified .exe and must not be the updater itself.
 if(!Path.IsPathFullyQualified(target)||!target.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||string.Equals(updaterPath,Path.GetFullPath(target),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("更新目标路径无效。");
 // A null result means the old process has gone or its pid was reused. Otherwise the code waits up
 // to 60 seconds for it to exit.
 using var running=FindProcess(root.GetProperty("pid").GetInt32(),root.GetProperty("started").GetInt64());if(running!=null&&!running.WaitForExit(60_000))throw new IOException("请关闭正在运行的视频工作台，然后重试更新。");
 // If the target is already at or beyond the release version, it is only restarted, not replaced.
 var targetVersion=FileVersionInfo.GetVersionInfo(target);if(targetVersion.FileMajorPart>=0&&targetVersion.FileMinorPart>=0&&targetVersion.FileBuildPart>=0&&new Version(targetVersion.FileMajorPart,targetVersion.FileMinorPart,targetVersion.FileBuildPart)>=release.Version){using var alreadyUpdated=StartProcess(target,"--update-complete",stagingId);return;}
 // The staging id in these names keeps separate attempts from colliding. File.Copy throws if the
 // .new file already exists.
 var newPath=target+"."+stagingId+".new";var backupPath=target+"."+stagingId+".bak";File.Copy(updaterPath,newPath);
 // If the restart fails, the backup is moved back, the old version is started, and the error
 // rethrows. The .new file is always removed.
 try{File.Replace(newPath,target,backupPath);try{using var restarted=StartProcess(target,"--update-complete",stagingId);}catch{File.Replace(backupPath,target,null);using var restored=StartProcess(target);throw;}TryDeleteFile(backupPath);}finally{TryDeleteFile(newPath);}}
 /// <summary>
 /// Retries up to ten times, 500 ms apart, while the folder survives deletion, such as when a file
 /// is still in use. Invalid ids return quietly.
 /// </summary>
 public static async Task CleanupStagingAsync(string stagingId)
 {if(!Guid.TryParseExact(stagingId,"N",out _))return;for(var attempt=0;attempt<10;attempt++){RemoveStagingDirectory(stagingId);if(!Directory.Exists(GetStagingDirectory(stagingId)))return;await Task.Delay(500);}}
 /// <summary>
 /// Only the three known files are deleted, and then the folder is removed non-recursively. If
 /// other files remain, the failure is ignored.
 /// </summary>
 public static void RemoveStagingDirectory(string stagingId){var stagingDirectory=GetStagingDirectory(stagingId);TryDeleteFile(Path.Combine(stagingDirectory,"manifest.json"));TryDeleteFile(Path.Combine(stagingDirectory,"plan.json"));TryDeleteFile(Path.Combine(stagingDirectory,UpdaterFileName));try{Directory.Delete(stagingDirectory);}catch(Exception error)when(error is IOException or UnauthorizedAccessException){}}
 /// <summary>
 /// Returns the process only when its start time matches. An exited pid, an unreadable start time,
 /// or a mismatch yields null, and a mismatched handle is disposed.
 /// </summary>
 static Process? FindProcess(int processId,long startedTicks){try{var process=Process.GetProcessById(processId);try{if(process.StartTime.ToUniversalTime().Ticks==startedTicks)return process;}catch(InvalidOperationException){}process.Dispose();}catch(ArgumentException){}return null;}
 /// <summary>
 /// ArgumentList quotes each argument separately. The working directory is the executable's folder.
 /// </summary>
 static Process StartProcess(string path,params string[] args){var startInfo=new ProcessStartInfo(path){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(path)};foreach(var argument in args)startInfo.ArgumentList.Add(argument);return Process.Start(startInfo)??throw new InvalidOperationException("无法启动程序。");}
 /// <summary>
 /// Requiring the GUID "N" form keeps separators and ".." out of the id, so the path stays under
 /// the updates folder.
 /// </summary>
 static string GetStagingDirectory(string stagingId){if(!Guid.TryParseExact(stagingId,"N",out _))throw new ArgumentException("更新标识无效。");return Path.Combine(GetUpdatesDirectory(),stagingId);}
 /// <summary>
 /// The size is checked before any text is read.
 /// </summary>
 static string ReadLimitedText(string path){if(new FileInfo(path).Length>MaxManifestBytes)throw new InvalidDataException("更新文件格式无效。");return File.ReadAllText(path);}
 /// <summary>
 /// ToHexString produces uppercase, while the manifest may use lowercase, so the comparison ignores
 /// case.
 /// </summary>
 static bool HashMatches(byte[] hash,string expectedHex)=>string.Equals(Convert.ToHexString(hash),expectedHex,StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Only I/O and access errors are ignored. A missing directory surfaces as
 /// DirectoryNotFoundException, which is an IOException and so is ignored too.
 /// </summary>
 static void TryDeleteFile(string path){try{File.Delete(path);}catch(Exception error)when(error is IOException or UnauthorizedAccessException){}}
}
