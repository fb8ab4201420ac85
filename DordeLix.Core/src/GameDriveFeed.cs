/*
 * Downloads a game update from public Google Drive files and checks it before use. VerifyLocator
 * checks the signed locator that names the index file. ReadRelease fetches that index through
 * ReadPublic and validates it in VerifyIndex. It then fetches the manifest the index points to and
 * checks its size, hash and signature. Finally it confirms each manifest chunk can be located
 * through the index. The same caller-supplied PEM public key checks every signature.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DordeLix.Core;
public static class GameDriveFeed
{
 /// <summary>
 /// The id is concatenated into a query string, so restricting it to 10–180 letters, digits,
 /// underscores or hyphens keeps '&amp;', '=' and '#' out of the URL.
 /// </summary>
 public static bool FileId(string? id)=>id is not null&&Regex.IsMatch(id,"^[A-Za-z0-9_-]{10,180}$");
 public static Uri DownloadUri(string id){if(!FileId(id))throw new InvalidDataException("Invalid Drive update file identifier.");return new("https://drive.usercontent.google.com/download?id="+id+"&export=download&confirm=t");}
 /// <summary>
 /// Each hop must pass this check, redirect targets included: HTTPS on port 443, no credentials,
 /// and either one of the two Drive hosts or a subdomain of googleusercontent.com.
 /// </summary>
 public static bool AllowedDownload(Uri uri)=>uri.Scheme=="https"&&uri.Port==443&&uri.UserInfo.Length==0&&(uri.Host is "drive.google.com"or "drive.usercontent.google.com"||uri.Host.EndsWith(".googleusercontent.com",StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// Uses RSA-PSS over SHA-256 of the exact bytes; whitespace around the base64 signature is
 /// trimmed.
 /// </summary>
 public static void VerifySignature(byte[] bytes,string signature,string publicKey){using var rsa=RSA.Create();rsa.ImportFromPem(publicKey);if(!rsa.VerifyData(bytes,Convert.FromBase64String(signature.Trim()),HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new InvalidDataException("Game update signature failed. No installed files were changed.");}
 /// <summary>
 /// The 4096-byte cap is checked before any cryptography, and the signature before JSON parsing; a
 /// null result or a schema other than 1 is rejected.
 /// </summary>
 public static DriveFeedLocator VerifyLocator(byte[] bytes,string signature,string key){if(bytes.Length>4096)throw new InvalidDataException("Invalid game update locator.");VerifySignature(bytes,signature,key);var value=JsonSerializer.Deserialize<DriveFeedLocator>(bytes,Json.Options);return value is not{Schema:1}||!FileId(value.IndexFileId)?throw new InvalidDataException("Invalid game update locator."):value;}
 /// <summary>
 /// The outer JSON is unsigned and only size-capped; 12,000,000 base64 characters decode to at most
 /// 9,000,000 bytes. The decoded payload is verified first and then bounds-checked: schema 1 or 2,
 /// a manifest of 1 byte to 8 MiB, and at most 40,000 direct chunks.
 /// </summary>
 public static DriveGameIndex VerifyIndex(byte[] bytes,string key){if(bytes.Length>16*1024*1024)throw new InvalidDataException("Game update index exceeds its limit.");var signed=JsonSerializer.Deserialize<SignedDriveIndex>(bytes,Json.Options)??throw new InvalidDataException("Missing game update index.");if(signed.Payload is null||signed.Payload.Length>12000000||signed.Signature is null||signed.Signature.Length>2048)throw new InvalidDataException("Invalid signed game index.");var payload=Convert.FromBase64String(signed.Payload);VerifySignature(payload,signed.Signature,key);var index=JsonSerializer.Deserialize<DriveGameIndex>(payload,Json.Options);if(index is null||index.Schema is not (>=1 and <=2)||!FileId(index.ManifestFileId)||!GamePatchManifest.Hash(index.ManifestSha256)||index.ManifestBytes is < 1 or >8388608||index.ManifestSignature is null||index.ManifestSignature.Length>2048||index.Chunks is null||index.Chunks.Count>40_000||index.Chunks.Any(x=>!GamePatchManifest.Hash(x.Key)||!FileId(x.Value)))throw new InvalidDataException("Invalid Drive update catalog.");LauncherNews.Validate(index);
  // The 40,000 limit counts distinct hashes across direct and bundled chunks. For example, 30,000
  // direct plus 15,000 bundled with 5,000 shared gives 40,000, which passes.
  var catalogue=GamePatchBundles.Catalogue(index.Bundles);if((index.Schema==2&&catalogue.Count==0)||index.Chunks.Keys.Union(catalogue.Keys).Count()>40000)throw new InvalidDataException("Invalid bundled game update catalog.");return index;}
 /// <summary>
 /// Transport failures and retryable statuses share one counter that allows five retries, while
 /// redirects are counted separately. A timeout arrives as OperationCanceledException while the
 /// caller's token is still uncancelled, so it is retried.
 /// </summary>
 public static async Task<byte[]> ReadPublic(HttpClient http,string id,int maximum,CancellationToken ct=default,IProgress<string>? status=null,Func<TimeSpan,CancellationToken,Task>? retryDelay=null){var uri=DownloadUri(id);int redirects=0;for(int attempt=0;;){ct.ThrowIfCancellationRequested();if(!AllowedDownload(uri))throw new InvalidDataException("Unexpected Google Drive download destination.");HttpResponseMessage response;try{response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,ct);}catch(HttpRequestException) when(attempt<5){await WaitAsync(++attempt,null,null);continue;}catch(OperationCanceledException) when(!ct.IsCancellationRequested&&attempt<5){await WaitAsync(++attempt,null,null);continue;}
 // A relative Location resolves against the current URI, and AllowedDownload rechecks the target
 // at the top of the loop; the sixth redirect throws.
 using(response){var code=(int)response.StatusCode;if(code is>=300 and<400){if(redirects++>=5||response.Headers.Location is null)throw new IOException("Google Drive returned too many redirects.");uri=new(uri,response.Headers.Location);continue;}
 // A Retry-After date becomes time remaining from now. The response is disposed before waiting so
 // it is not held during the delay.
 if(code is 408 or 429 or 500 or 502 or 503 or 504){if(attempt>=5)throw new IOException($"Google Drive's public download service is temporarily unavailable (HTTP {code}) after {attempt+1} attempts. Try again later. No bytes from this failed request were accepted.");var requested=response.Headers.RetryAfter?.Delta??(response.Headers.RetryAfter?.Date is {} date?date-DateTimeOffset.UtcNow:null);response.Dispose();await WaitAsync(++attempt,code,requested);continue;}
 if(response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)throw new IOException("Google Drive is limiting game-update downloads. Wait and retry; your installed game was kept.");response.EnsureSuccessStatusCode();var media=response.Content.Headers.ContentType?.MediaType;if(media is "text/html"or"application/xhtml+xml")throw new IOException("Google Drive returned a confirmation page. The update was not installed; retry later or contact support.");return await Network.ReadBounded(response.Content,maximum,ct);}}
 // Backoff doubles from 1 s with 0–250 ms jitter, is raised to any Retry-After value, and is
 // clamped to 1–60 s. For example, retry 3 without a header waits 4.0–4.25 s, and Retry-After 120
 // s waits 60 s.
 async Task WaitAsync(int number,int? code,TimeSpan? requested){var delay=TimeSpan.FromMilliseconds(Math.Max(1000,Math.Min(60000,Math.Max(requested?.TotalMilliseconds??0,((1<<(number-1))*1000)+Random.Shared.Next(0,251)))));status?.Report($"Google Drive public download {(code is{}value?$"returned HTTP {value}":"was interrupted")}. Retrying {number}/5 in {delay.TotalSeconds:N0} seconds…");await(retryDelay??Task.Delay)(delay,ct);}
}
 /// <summary>
 /// The manifest download is capped at the declared size and must then match that size and the
 /// lowercase hex SHA-256 exactly. Under schema 1 every chunk must be listed directly. Otherwise a
 /// chunk missing from the direct map needs a bundle that records the same byte count for it.
 /// </summary>
 public static async Task<GamePatchRelease> ReadRelease(HttpClient http,DriveFeedLocator locator,string key,CancellationToken ct=default,IProgress<string>? status=null)
 {var index=VerifyIndex(await ReadPublic(http,locator.IndexFileId,16*1024*1024,ct,status),key);var manifestBytes=await ReadPublic(http,index.ManifestFileId,index.ManifestBytes,ct,status);if(manifestBytes.Length!=index.ManifestBytes||Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant()!=index.ManifestSha256)throw new InvalidDataException("Game manifest download failed verification.");var manifest=GamePatchManifest.Verify(manifestBytes,index.ManifestSignature,key);if(index.GameRelease is{} publicRelease&&(publicRelease.Revision!=manifest.Revision||!string.Equals(publicRelease.Version,manifest.Version,StringComparison.Ordinal)))throw new InvalidDataException("The game-update notice does not match its signed game manifest.");var bundled=GamePatchBundles.Catalogue(index.Bundles);if(index.Schema==1&&manifest.Files.SelectMany(f=>f.Chunks).Any(c=>!index.Chunks.ContainsKey(c.Sha256)))throw new InvalidDataException("The legacy game update catalog is incomplete.");if(manifest.Files.SelectMany(f=>f.Chunks).Any(c=>!index.Chunks.ContainsKey(c.Sha256)&&(!bundled.TryGetValue(c.Sha256,out var b)||b.Chunks[c.Sha256]!=c.Bytes)))throw new InvalidDataException("The game update has an incomplete download catalog.");return new GamePatchRelease(manifest,manifestBytes,index.ManifestSignature,index.Chunks,index.Bundles);}
}
