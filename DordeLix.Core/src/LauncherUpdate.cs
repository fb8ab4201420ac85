/*
 * Describes a signed launcher release and downloads its installer. Check fetches
 * launcher-direct.json, or launcher.json when that returns 404, together with the matching
 * signature. Verify checks an RSA-PSS/SHA-256 signature over the raw bytes before deserializing
 * and validating them. Download accepts only a newer release and allows one download at a time. It
 * follows redirects itself, re-checking the host on every hop, and streams into a .partial file
 * with size checks. It then hashes that file and renames it. InstallerStartInfo builds the shell
 * launch for the verified file.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DordeLix.Core;

public sealed record LauncherRelease(
 int Schema,string Version,string InstallerUrl,long InstallerBytes,string Sha256,string Notes)
{
 /// <summary>
 /// Excluded from JSON; Parse would throw on a malformed version, so Validate should run before
 /// this is read.
 /// </summary>
 [System.Text.Json.Serialization.JsonIgnore]
 public System.Version ParsedVersion=>System.Version.Parse(this.Version);

 public void Validate()
 {
  // Versions need exactly three parts of one to four digits, for example "2.10.3". The size must
  // be 1 to 209,715,200 bytes. The hash must be lowercase hex.
  if(Schema!=1||!Regex.IsMatch(Version??"",@"^\d{1,4}\.\d{1,4}\.\d{1,4}$")||
   !System.Version.TryParse(Version,out _)||InstallerBytes is<1 or>200*1024*1024||
   !Regex.IsMatch(Sha256??"",@"^[a-f0-9]{64}$")||Notes==null||Notes.Length>2000||
   !Uri.TryCreate(InstallerUrl,UriKind.Absolute,out var installer)||
   !LauncherUpdateService.AllowedInstallerHost(installer))
   throw new InvalidDataException("Invalid launcher update information. Use the website setup page.");
 }
}

/// <summary>Downloads a new launcher without replacing the running executable.</summary>
public sealed class LauncherUpdateService:IDisposable
{
 readonly LauncherPaths paths;readonly string publicKey;readonly Uri feed;readonly HttpClient http;
 /// <summary>
 /// Serializes Download so two calls never write the same .partial or target file at once.
 /// </summary>
 readonly SemaphoreSlim gate=new(1,1);

 /// <summary>Rejects a compromised update service's attacker-controlled download host.</summary>
 public static bool AllowedInstallerHost(Uri uri)=>ClientPackage.AllowedHost(uri)||
  uri.Scheme=="https"&&uri.Port==443&&uri.UserInfo.Length==0&&
  uri.Host.Equals("downloads.launcher-files.example",StringComparison.OrdinalIgnoreCase);

 /// <summary>The running launcher's applied version, independent of mutable assets.</summary>
 public static Version CurrentVersion=>typeof(LauncherUpdateService).Assembly.GetName().Version!;

 /// <summary>Launcher version shown in diagnostics and used in its update identity.</summary>
 public static string CurrentLabel=>CurrentVersion.ToString(3);

 /// <summary>Reads launcher releases from the HTTPS feed, signed with the release key.</summary>
 public LauncherUpdateService(LauncherPaths paths,string publicKey,Uri feed,HttpMessageHandler?handler=null)
 {
  if(feed.Scheme!="https"||feed.UserInfo.Length>0)throw new ArgumentException("Launcher updates require HTTPS.");
  this.paths=paths;this.publicKey=publicKey;this.feed=feed;
  // With the default handler, redirects are not followed automatically. Download handles 3xx
  // itself, and in Check a 3xx fails EnsureSuccessStatusCode. The 10-minute per-request timeout
  // leaves room for installer downloads.
  http=new(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10)};
  http.DefaultRequestHeaders.UserAgent.ParseAdd("DordeLix-Launcher/"+CurrentLabel);
 }

 /// <summary>Verify the launcher metadata.</summary>
 public LauncherRelease Verify(byte[] bytes,string signature)
 {
  using var rsa=RSA.Create();rsa.ImportFromPem(publicKey.AsSpan());
  // The 16 KiB limit is checked before the signature. A malformed base64 signature throws
  // FormatException from here.
  if(bytes.Length>16*1024||!rsa.VerifyData(bytes,Convert.FromBase64String(signature.Trim()),HashAlgorithmName.SHA256,
   RSASignaturePadding.Pss))throw new InvalidDataException("The launcher update signature could not be verified. Nothing was installed.");
  // A JSON null literal deserializes to null and is rejected here.
  var release=JsonSerializer.Deserialize<LauncherRelease>(bytes,Json.Options)??throw new InvalidDataException("Missing launcher release.");
  release.Validate();return release;
 }

 /// <summary>Downloads and verifies the feed's launcher release, launcher-direct.json before launcher.json.</summary>
 public async Task<LauncherRelease>Check(CancellationToken ct=default)
 {
  // One 12-second budget covers all the requests Check makes.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(12));
  async Task<byte[]?>Get(string name,int limit,bool allowMissing=false){using var r=await http.GetAsync(new Uri(feed,name),HttpCompletionOption.ResponseHeadersRead,timeout.Token);
   // Only a 404 on the direct file counts as missing; any other error throws without falling back.
   if(allowMissing&&r.StatusCode==System.Net.HttpStatusCode.NotFound)return null;
   r.EnsureSuccessStatusCode();return await Network.ReadBounded(r.Content,limit,timeout.Token);}
  var direct=await Get("launcher-direct.json",16*1024,true);var bytes=direct??await Get("launcher.json",16*1024);
  // The signature file is chosen to pair with whichever document was downloaded.
  var signature=Encoding.UTF8.GetString(await Get(direct==null?"launcher.sig":"launcher-direct.sig",2048));
  return Verify(bytes,signature);}

 /// <summary>Compares semantic launcher versions.</summary>
 public static bool IsNewer(LauncherRelease release,Version installed)=>
  release.ParsedVersion>new Version(installed.Major,installed.Minor,installed.Build);

 /// <summary>Get the local filesystem path for the downloaded installer.</summary>
 public string InstallerPath(LauncherRelease release)=>Path.Combine(paths.Downloads,"launcher-"+release.Sha256+".exe");

 /// <summary>Whether the file has the release's installer size and SHA-256.</summary>
 public async Task<bool>Matches(string file,LauncherRelease release,CancellationToken ct=default)
 {if(!File.Exists(file)||new FileInfo(file).Length!=release.InstallerBytes)return false;
  await using var input=File.OpenRead(file);
  // ToHexString returns uppercase, hence the case-insensitive comparison with the lowercase
  // release hash.
  return Convert.ToHexString(await SHA256.HashDataAsync(input,ct)).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase);}

 /// <summary>Downloads a newer release's installer and returns the path of the verified file.</summary>
 public async Task<string> Download(LauncherRelease release,IProgress<UpdateProgress>?progress=null,CancellationToken ct=default)
 {
  // Validation is repeated because the release may not have come through Verify. Equal or older
  // versions are refused.
  release.Validate();if(!IsNewer(release,CurrentVersion))throw new InvalidOperationException("This launcher is already up to date. An older installer will not be run.");
  // The gate is taken before the try, so cancelling here never releases a slot that was not
  // acquired.
  await gate.WaitAsync(ct);
  var target=InstallerPath(release);var partial=target+".partial";
  try
  {
   GameClientService.NoLinks(paths.Downloads);GameClientService.NoLinks(target);GameClientService.NoLinks(partial);
   // An existing installer with the right size and hash is returned without any network access.
   if(await Matches(target,release,ct))return target;
   // For example, a 150 MB installer needs 150 MB plus 256 MiB free on the Downloads drive.
   if(new DriveInfo(Path.GetPathRoot(paths.Downloads)!).AvailableFreeSpace<release.InstallerBytes+256*1024*1024)
    throw new IOException("Allow at least 256 MB of free working space plus the launcher download.");
   var uri=new Uri(release.InstallerUrl);
   for(int redirects=0;;redirects++)
   {
    // Runs before every request, so each redirect target must also pass the host check.
    if(!AllowedInstallerHost(uri))throw new InvalidDataException("Unexpected installer redirect. Use the website setup page.");
    using var response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,ct);
    int status=(int)response.StatusCode;
    if(status>=300&&status<400)
    {
     // Up to six redirects are followed; a seventh 3xx response throws.
     if(redirects>=6||response.Headers.Location==null)
      throw new HttpRequestException("The installer download is unavailable.");
     // A relative Location is resolved against the current URI.
     uri=new Uri(uri,response.Headers.Location);continue;
    }
    response.EnsureSuccessStatusCode();
    if(response.StatusCode==System.Net.HttpStatusCode.PartialContent||
     (response.Content.Headers.ContentType?.MediaType?.StartsWith("text/",StringComparison.OrdinalIgnoreCase)??false))
     throw new HttpRequestException("The installer host returned a confirmation page or an incomplete response. Use the website setup page.");
    // When no Content-Length is sent, the running count below enforces the size instead.
    if(response.Content.Headers.ContentLength is long length&&length!=release.InstallerBytes)
     throw new InvalidDataException("The installer size does not match the approved release. Check for launcher updates again.");
    await using var input=await response.Content.ReadAsStreamAsync(ct);
    // FileMode.Create truncates any leftover .partial from an earlier attempt.
    await using(var output=new FileStream(partial,FileMode.Create,FileAccess.Write,FileShare.None,64*1024,true))
    {
     var buffer=new byte[64*1024];long done=0;int read;
     while((read=await input.ReadAsync(buffer,ct))>0)
     {
      // The limit is checked before writing, so the partial file never grows past the approved
      // size.
      done+=read;if(done>release.InstallerBytes)throw new InvalidDataException("The installer exceeds its approved size.");
      await output.WriteAsync(buffer.AsMemory(0,read),ct);
      // Progress is scaled to 0–90; for example, half the bytes reports 45. Verification then
      // reports -1.
      progress?.Report(new($"Downloading launcher {release.Version}: {done/1_000_000d:F1} / {release.InstallerBytes/1_000_000d:F1} MB",90d*done/release.InstallerBytes));
     }
     if(done!=release.InstallerBytes)throw new IOException("The launcher download stopped early. Try again.");
    }
    break;
   }
   progress?.Report(new("Verifying the launcher installer…",-1));
   // The hash is checked on the partial file, so the target name only ever holds a matching
   // installer.
   if(!await Matches(partial,release,ct))throw new InvalidDataException("The launcher installer failed its SHA-256 check. Nothing was installed.");
   // After the move the partial file is gone, so the cleanup in finally deletes nothing.
   File.Move(partial,target,true);return target;
  }finally{try{if(File.Exists(partial))File.Delete(partial);}finally{gate.Release();}}
 }

 /// <summary>Start info for the installer: run through the shell, installing into the application folder.</summary>
 public static ProcessStartInfo InstallerStartInfo(string installer,string applicationDirectory)
 {var directory=PhysicalPaths.Resolve(applicationDirectory);
  // The executable and the /DIR value are resolved through PhysicalPaths, while the working
  // directory comes from the unresolved installer path. QuoteArgument passes "/DIR=…" as one
  // argument.
  return new(PhysicalPaths.Resolve(installer))
 {UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(installer)!,
  Arguments=GameService.QuoteArgument("/DIR="+directory)};}

 /// <summary>Releases the launcher-update HTTP client.</summary>
 public void Dispose()=>http.Dispose();
}
