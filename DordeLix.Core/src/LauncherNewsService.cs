/*
 * Downloads a small signed locator and its signature from the feed and checks them with the public
 * key. It then fetches the index the locator points to, verifies that too, and rejects it if
 * either revision is lower than in the cached copy. Only then are the bytes written to the cache.
 * Cached re-verifies the cached file on every call. Verified merges the stored receipt list with
 * the installed game's own receipt, and RecordVerified rewrites that list with one entry per
 * directory.
 */
using System.Text;
using System.Text.Json;

namespace DordeLix.Core;

/// <summary>Retrieves and validates the signed launcher news document.</summary>
public sealed class LauncherNewsService:IDisposable{
readonly LauncherPaths paths;
readonly string key;
readonly Uri feed;
readonly HttpClient http;
string Cache=>Path.Combine(paths.Root,"launcher-news-signed.json");
string Receipt=>Path.Combine(paths.Root,"verified-game-updates.json");

/// <summary>Initialises the launcher news service.</summary>
public LauncherNewsService(LauncherPaths paths,string publicKey,Uri feed,HttpMessageHandler?handler=null)
{this.paths=paths;key=publicKey;this.feed=feed;http=new(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(40)};}

/// <summary>Validates and downloads the launcher- and game-news feed before caching it.</summary>
public async Task<LauncherNewsSnapshot> Read(CancellationToken ct=default)
{
// The 45-second linked token bounds all three downloads together, while the client's 40-second
// timeout bounds each request; reassigning ct makes the local Get use it.
using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(45));ct=timeout.Token;
async Task<byte[]>Get(string name,int max){using var r=await http.GetAsync(new Uri(feed,name),HttpCompletionOption.ResponseHeadersRead,ct);
r.EnsureSuccessStatusCode();return await Network.ReadBounded(r.Content,max,ct);}
var signedLocator=await Get("game-drive.json",4096);
var locator=GameDriveFeed.VerifyLocator(signedLocator,Encoding.UTF8.GetString(await Get("game-drive.sig",2048)),key);
// The index is capped at 16 MiB (16,777,216 bytes), the same limit Cached uses to refuse reading a
// larger cache file.
var bytes=await GameDriveFeed.ReadPublic(http,locator.IndexFileId,16*1024*1024,ct);
var parsed=GameDriveFeed.VerifyIndex(bytes,key);
var cached=Cached();
// A lifted comparison with a null side is false, so a missing GameRelease on either index skips
// that check. For example, a cached NewsRevision of 7 and a fetched revision of 6 is rejected.
// With no cache, nothing is compared.
if(cached!=null&&(parsed.NewsRevision<cached.NewsRevision||parsed.GameRelease?.Revision<cached.GameRelease?.Revision))
throw new InvalidDataException("An older launcher news feed was rejected.");
// The cache is written only after both signatures and the rollback check pass, so Cached later
// re-verifies exactly these bytes.
AtomicFile.Write(Cache,bytes);return new(parsed,DateTimeOffset.UtcNow);
}

/// <summary>Returns the newest verified cached index for offline messaging.</summary>
public DriveGameIndex?Cached(){try{return File.Exists(Cache)&&new FileInfo(Cache).Length<=16*1024*1024?
GameDriveFeed.VerifyIndex(File.ReadAllBytes(Cache),key):null;}catch(Exception ex)when(ex is IOException or System.Security.Cryptography.CryptographicException
or FormatException or JsonException or InvalidDataException){return null;}}

/// <summary>Loads recorded verified game updates and the release receipt of the installed game.</summary>
public List<VerifiedGameUpdate>Verified(string game){
var verified=new List<VerifiedGameUpdate>();
// Files over 128 KiB are ignored. Entries with null, a non-positive revision, a bad manifest hash
// or an empty directory are dropped, and only the last 50 are kept in file order. A read or parse
// error leaves the list empty.
try{if(File.Exists(Receipt)&&new FileInfo(Receipt).Length<=128*1024)verified=(JsonSerializer.Deserialize<List<VerifiedGameUpdate>>(File.ReadAllBytes(Receipt),Json.Options)??new())
.Where(c=>c!=null&&c.Revision>0&&GamePatchManifest.Hash(c.ManifestHash)&&!string.IsNullOrEmpty(c.Directory))
.TakeLast(50).ToList();}catch(Exception ex)when(ex is IOException or JsonException){}
try{var file=Path.Combine(game,".dordelix-game-release.json");GameClientService.NoLinks(file);
// This size check is strict (under 4096 bytes), unlike the inclusive limits used elsewhere.
if(File.Exists(file)&&new FileInfo(file).Length<4096){var r=JsonSerializer.Deserialize<GamePatchReceipt>(File.ReadAllBytes(file),Json.Options);
// The installed game's receipt is appended last, under the normalized directory, even if the
// stored list already has an entry for it.
if(r!=null&&r.Revision>0&&GamePatchManifest.Hash(r.ManifestHash))verified.Add(new(LauncherNews.Normalize(game),r.Revision,r.ManifestHash));}}catch
(Exception ex)when(ex is IOException or JsonException or InvalidDataException){}
return verified;}

/// <summary>Records a verified installed release for the game directory.</summary>
public void RecordVerified(string game,GamePatchRelease release){
var normalized=LauncherNews.Normalize(game);
// Every entry for this directory is removed, including the one Verified just appended from the
// game folder. Up to 49 others are kept, so with the new entry the file holds at most 50, matching
// the TakeLast(50) on reading.
var values=Verified(game).Where(c=>!string.Equals(c.Directory,normalized,StringComparison.OrdinalIgnoreCase)).TakeLast(49).ToList();
values.Add(new(normalized,release.Manifest.Revision,release.Hash));
AtomicFile.Write(Receipt,JsonSerializer.SerializeToUtf8Bytes(values,Json.Options));}

/// <summary>Releases the news-download HTTP client.</summary>
public void Dispose()=>http.Dispose();
}
