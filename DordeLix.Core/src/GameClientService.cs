/*
 * Downloads, verifies and installs a game client archive described by a ClientPackage.
 * PrepareArchive and Install both go through Download, which resumes a ".partial" file with HTTP
 * Range requests and follows redirects by hand, only to hosts ClientPackage.AllowedHost accepts.
 * Once size and SHA-256 match, Download renames the partial file to a cache name keyed by the
 * archive hash. Install, serialized by a one-slot semaphore, checks free space, matches the ZIP
 * entries against the package file list, extracts them into a randomly named staging folder beside
 * the destination, verifies each file twice, then moves the stage into place. NoLinks
 * reparse-point checks are repeated just before each path is used.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DordeLix.Core;

public sealed class GameClientService:IDisposable{
    public const string OfficialDownloadPage="https://www.playonline.com/ff11us/download/media/install_win.html";
    /// <summary>
    /// The gate lets only one Install run at a time; a second caller waits on WaitAsync until the
    /// first releases it in its finally block.
    /// </summary>
    readonly LauncherPaths paths;readonly HttpClient http;readonly SemaphoreSlim gate=new(1,1);
    /// <summary>
    /// The cache file name contains the expected archive hash, so a package with a different hash
    /// uses a different cached file.
    /// </summary>
    public ClientPackage Package{get;}public string CachedArchive=>Path.Combine(paths.Downloads,"client-"+Package.ArchiveSha256+".zip");
    /// <summary>
    /// Automatic redirects are off so Download can check the host of every hop itself; the six-hour
    /// timeout bounds the whole multi-gigabyte transfer.
    /// </summary>
    public GameClientService(LauncherPaths paths,ClientPackage package,HttpMessageHandler? handler=null){package.Validate();this.paths=paths;Package=package;http=new(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromHours(6)};http.DefaultRequestHeaders.UserAgent.ParseAdd("DordeLix-Launcher/0.1.15");}
    /// <summary>
    /// Walks from the full path up to its root and rejects any existing component that is a symlink
    /// or junction; components that do not exist yet are skipped, so it can run before folders are
    /// created.
    /// </summary>
    public static void NoLinks(string path){for(var current=Path.GetFullPath(path);current is not null;current=Path.GetDirectoryName(current))if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Choose an ordinary local folder without symbolic links or junctions.");}
    public static string Destination(string destination){
        // A leading backslash rejects UNC and device paths.
        if(string.IsNullOrWhiteSpace(destination)||!Path.IsPathFullyQualified(destination)||destination.StartsWith("\\")||destination.Any(c=>char.IsControl(c)||c is '"'or'#'or';'))throw new ArgumentException("Choose a local drive for the game installation.");
        // Trimming the separator first makes "D:\Games\" and "D:\Games" equal; a drive root such
        // as "D:\" has no parent directory, so it is refused.
        var full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));if(full.Length>140||Path.GetDirectoryName(full)is null)throw new ArgumentException("Choose a shorter game installation path.");
        // The folder must not exist yet, because Install later moves the whole stage onto this
        // exact path.
        NoLinks(full);if(Directory.Exists(full)||File.Exists(full))throw new IOException("That folder already exists. Locate your installed game, or choose a new, unused installation folder.");
        return full;
    }
    /// <summary>
    /// A null callback skips the check.
    /// </summary>
    static void CheckGame(Func<bool>? running){if(running?.Invoke()==true)throw new InvalidOperationException("Close all FFXI windows before installing the game client.");}
    /// <summary>
    /// Requires the given bytes plus a 1 GiB margin, e.g. a 10 GiB need demands 11 GiB free on that
    /// drive.
    /// </summary>
    static void NeedSpace(string folder,long bytes){if(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace<bytes+1024L*1024*1024)throw new IOException("There is not enough free space for the game, download and 1 GiB working margin.");}

    /// <summary>
    /// The length test avoids hashing a file of the wrong size; hex comparison ignores case.
    /// </summary>
    public async Task<bool> Matches(string file,CancellationToken ct=default){if(!File.Exists(file)||new FileInfo(file).Length!=Package.ArchiveBytes)return false;await using var stream=File.OpenRead(file);return Convert.ToHexString(await SHA256.HashDataAsync(stream,ct)).Equals(Package.ArchiveSha256,StringComparison.OrdinalIgnoreCase);}

    async Task Download(IProgress<UpdateProgress>? progress,CancellationToken ct){
        // A cache file that already verifies means nothing is downloaded.
        NoLinks(CachedArchive);NoLinks(CachedArchive+".partial");if(await Matches(CachedArchive,ct))return;
        // A partial file longer than the archive cannot be a valid prefix, so it is discarded and
        // the download starts over.
        var partial=CachedArchive+".partial";var pos=File.Exists(partial)?new FileInfo(partial).Length:0;if(pos>Package.ArchiveBytes){File.Delete(partial);pos=0;}
        if(pos<Package.ArchiveBytes){
            var target=new Uri(Package.Url);
            // The loop follows at most six redirects; a seventh redirect response throws.
            for(int redirect=0;;redirect++){
                if(!ClientPackage.AllowedHost(target))throw new InvalidDataException("Drive redirected to an unsupported address. Use the browser download instead.");
                using var request=new HttpRequestMessage(HttpMethod.Get,target);if(pos>0)request.Headers.Range=new RangeHeaderValue(pos,null);
                using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
                if((int)response.StatusCode is >=300 and <400){
                    if(redirect>=6||response.Headers.Location is null)throw new HttpRequestException("The Drive download is unavailable. Try the browser download.");
                    // A relative Location is resolved against the current URL, and the new host is
                    // rechecked at the top of the loop.
                    target=new Uri(target,response.Headers.Location);continue;
                }
                response.EnsureSuccessStatusCode();
                // A text response is a page, not the archive, so nothing is written.
                if((response.Content.Headers.ContentType?.MediaType?.StartsWith("text/",StringComparison.OrdinalIgnoreCase)??false))throw new HttpRequestException("Drive needs browser confirmation or has reached its download limit. Use Open download page, then Install downloaded archive.");
                // A 206 must start exactly at pos and report the full archive length; any other
                // success means the server sent the whole file, so pos becomes 0 and the partial
                // file is truncated below.
                if(response.StatusCode==HttpStatusCode.PartialContent){var range=response.Content.Headers.ContentRange;if(range?.From!=pos||range.Length!=Package.ArchiveBytes)throw new InvalidDataException("Drive returned an unexpected byte range.");}else pos=0;
                // The body must hold exactly the remaining bytes, e.g. a 1000-byte archive resumed
                // at 400 must send 600.
                if(response.Content.Headers.ContentLength is long len&&len!=Package.ArchiveBytes-pos)throw new InvalidDataException("The download size does not match this approved client.");
                await using var input=await response.Content.ReadAsStreamAsync(ct);
                // The counter starts at pos so resumed progress is reported against the full
                // archive; downloading fills 0 to 45 percent.
                await using(var file=new FileStream(partial,pos==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None,1048576,true)){var buffer=new byte[1048576];long got=pos;while(true){var n=await input.ReadAsync(buffer,ct);if(n==0)break;got+=n;if(got>Package.ArchiveBytes)throw new InvalidDataException("The download exceeds its approved size.");await file.WriteAsync(buffer.AsMemory(0,n),ct);progress?.Report(new UpdateProgress($"Downloading FFXI: {got/1024d/1024/1024:F2} / {Package.ArchiveBytes/1024d/1024/1024:F2} GiB",45.0*got/Package.ArchiveBytes));} if(got!=Package.ArchiveBytes)throw new IOException("The download stopped early. Choose Download again to resume.");}
                break;
            }
        }
        progress?.Report(new UpdateProgress("Verifying the game client archive…",-1));
        // A failed hash deletes the partial file, so the next attempt starts from zero instead of
        // resuming corrupt data.
        if(!await Matches(partial,ct)){File.Delete(partial);throw new InvalidDataException("The game archive failed its SHA-256 check. Download it again; your game was not changed.");}
        // Overwrite replaces a cached file that exists but failed Matches at the start.
        File.Move(partial,CachedArchive,overwrite:true);
    }
    /// <summary>
    /// Space is checked only when no cache file exists; the archive is verified again even after a
    /// fresh download.
    /// </summary>
    public async Task<string> PrepareArchive(string? archive,IProgress<UpdateProgress>? progress,CancellationToken ct){NoLinks(paths.Downloads);if(archive is null){if(!File.Exists(CachedArchive))NeedSpace(paths.Downloads,Package.ArchiveBytes);await Download(progress,ct);archive=CachedArchive;}NoLinks(archive);if(!await Matches(archive,ct))throw new InvalidDataException("The game archive failed verification. Your installed files were kept.");return PhysicalPaths.Resolve(archive);}
    /// <summary>
    /// A locked or protected file is only logged; its deletion is left for later.
    /// </summary>
    public void CleanupDownloadedArchive(){NoLinks(CachedArchive);try{File.Delete(CachedArchive);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){paths.Log("Completed client download cache cleanup deferred.");}}
    public async Task<ClientInstall> Install(string destination,string? downloadedArchive=null,IProgress<UpdateProgress>? progress=null,CancellationToken ct=default,Func<bool>? gameRunning=null){
        // The stage stays null until the folder is created, which tells finally whether anything
        // needs removing.
        await gate.WaitAsync(ct);string? stage=null;
        try{
            CheckGame(gameRunning);
            // A user-supplied archive needs no download space.
            var target=Destination(destination);var downloadLength=downloadedArchive is null?Package.ArchiveBytes:0;
            NoLinks(paths.Downloads);
            // On a shared drive the needs add up, e.g. 20 GiB installed plus a 10 GiB archive
            // requires 31 GiB free; on separate drives each is checked alone.
            if(string.Equals(Path.GetPathRoot(target),Path.GetPathRoot(paths.Downloads),StringComparison.OrdinalIgnoreCase))NeedSpace(target,Package.InstalledBytes+downloadLength);else{NeedSpace(target,Package.InstalledBytes);if(downloadedArchive is null)NeedSpace(paths.Downloads,downloadLength);}
            if(downloadedArchive is null)await Download(progress,ct);
            var archive=downloadedArchive??CachedArchive;
            progress?.Report(new UpdateProgress("Checking the downloaded game archive…",-1));
            if(!await Matches(archive,ct))throw new InvalidDataException("Choose the complete DordeLix client ZIP for this launcher version. Its size or SHA-256 does not match.");
            using var zip=ZipFile.OpenRead(archive);
            // Entry names are matched case-insensitively under a SquareEnix/ prefix.
            var expected=Package.Files.ToDictionary(f=>"SquareEnix/"+f.Path,StringComparer.OrdinalIgnoreCase);
            // Equal counts plus no duplicate names mean every expected file appears exactly once.
            if(zip.Entries.Count!=expected.Count||zip.Entries.Select(e=>e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=expected.Count)throw new InvalidDataException("The client ZIP contains unexpected or duplicate files.");
            // The upper 16 bits of ExternalAttributes hold a Unix mode, and file type 0xA000 is a
            // symbolic link, so link entries are refused along with wrong names or sizes.
            foreach(var e in zip.Entries)if(!expected.TryGetValue(e.FullName,out var ef)||e.Length!=ef.Bytes||((e.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("The client ZIP does not match the approved file list.");
            var parent=Path.GetDirectoryName(target)!;Directory.CreateDirectory(parent);NoLinks(parent);
            // Staging in the destination's parent keeps the final Directory.Move on the same
            // volume.
            stage=Path.Combine(parent,".client-stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
            var buffer=new byte[1024*1024];long doneBytes=0;var clock=Stopwatch.StartNew();
            foreach(var entry in zip.Entries){
                ct.ThrowIfCancellationRequested();var ef=expected[entry.FullName];var final=Path.Combine(stage,ef.Path);UpdateService.SafeChild(stage,final);NoLinks(final);Directory.CreateDirectory(Path.GetDirectoryName(final)!);
                using var incr=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);long written=0;
                await using(var input=entry.Open()){
                    // CreateNew fails rather than overwriting if a file is already present at that
                    // path.
                    await using var output=new FileStream(final,FileMode.CreateNew,FileAccess.Write,FileShare.None,1048576,true);
                    // Progress fills 45 to 90 percent and is reported at most every 250 ms; the
                    // size check stops a stream from writing past its approved length.
                    while(true){var read=await input.ReadAsync(buffer,ct);if(read==0)break;written+=read;if(written>ef.Bytes)throw new InvalidDataException("An extracted game file exceeds its approved size.");incr.AppendData(buffer,0,read);await output.WriteAsync(buffer.AsMemory(0,read),ct);doneBytes+=read;if(clock.ElapsedMilliseconds>250){progress?.Report(new UpdateProgress($"Installing FFXI: {doneBytes/1024d/1024/1024:F2} / {Package.InstalledBytes/1024d/1024/1024:F2} GiB",45+45.0*doneBytes/Package.InstalledBytes));clock.Restart();}}
                }
                // The streamed hash covers the bytes as they were decompressed.
                if(written!=ef.Bytes||!Convert.ToHexString(incr.GetHashAndReset()).Equals(ef.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("An extracted game file failed verification.");
                // The second hash reads the file back from disk, catching a write that did not
                // store what was hashed.
                await using var readback=File.OpenRead(final);if(!Convert.ToHexString(await SHA256.HashDataAsync(readback,ct)).Equals(ef.Sha256,StringComparison.OrdinalIgnoreCase))throw new IOException("A written game file failed verification.");
            }
            GameService.ValidateInstallDirectory(stage);
            // The game, the target path and links are checked again because any of them may have
            // changed during a long extraction.
            ct.ThrowIfCancellationRequested();CheckGame(gameRunning);Destination(target);NoLinks(stage);
            var install=new ClientInstall(Package.Version,Package.ArchiveSha256,target);
            // The record is written inside the stage so it arrives together with the files in one
            // move.
            File.WriteAllBytes(Path.Combine(stage,"dordelix-client.json"),JsonSerializer.SerializeToUtf8Bytes(install,Json.Options));
            // Clearing the stage stops finally from deleting the installed folder; the ZIP is
            // closed before its cached file can be deleted.
            Directory.Move(stage,target);stage=null;zip.Dispose();if(downloadedArchive is null){NoLinks(CachedArchive);try{File.Delete(CachedArchive);}catch(IOException){paths.Log("Completed client download cache cleanup deferred.");}catch(UnauthorizedAccessException){paths.Log("Completed client download cache cleanup deferred.");}}
            progress?.Report(new UpdateProgress("Game files installed and verified. Registering the client with Windows…",98));
            return install;
        }finally{
            // Cleanup runs only on failure, refuses to delete anything whose name does not match
            // the generated stage pattern, checks every entry for links before the recursive
            // delete, and only logs IO or access errors.
            if(stage is not null&&Directory.Exists(stage)){UpdateService.SafeChild(Path.GetDirectoryName(stage)!,stage);if(!Regex.IsMatch(Path.GetFileName(stage),@"^\.client-stage-[a-f0-9]{32}$"))throw new InvalidDataException("Unexpected client staging path.");try{NoLinks(stage);foreach(var path in Directory.EnumerateFileSystemEntries(stage,"*",SearchOption.AllDirectories))NoLinks(path);Directory.Delete(stage,true);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or InvalidDataException){paths.Log("Incomplete client staging cleanup deferred: "+ex.GetType().Name);}}
            gate.Release();
        }
    }
    public void Dispose(){http.Dispose();gate.Dispose();}
}
