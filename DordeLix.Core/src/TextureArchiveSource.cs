/*
 * Builds a local zip of one visual pack out of byte ranges taken from a single large remote
 * bundle. A JSON range index lists each pack's slices of the bundle, each with a SHA-256, and each
 * slice holds raw deflate streams for individual files. Ranges checks that index against the
 * bundle and the pack definition before any other work. Prepare then reuses a cached slice when
 * its hash matches, or fetches it with an HTTP Range request, and inflates each file into a
 * staging zip while checking its size and hash. The staging zip is then moved onto the final name,
 * and marker files record the directory each pack was installed into.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DordeLix.Core;

public sealed record TexturePackDefinition(string Id, string Name, string Prefix, long MaximumBytes, int ExpectedFiles, long ExpectedBytes);

/// <summary>
/// Bytes is the full bundle length. It bounds slice offsets and must equal the Content-Range total.
/// Sha256 must match the index's BundleSha256 and is part of archive names.
/// </summary>
public sealed record TextureBundle(string Url, long Bytes, string Sha256);

public sealed class TextureArchiveSource
{
    private LauncherPaths paths;
    private HttpClient http;
    private TextureBundle bundle;
    private TextureRangeIndex index;
    public TextureArchiveSource(LauncherPaths paths, HttpClient http, TextureBundle bundle, TextureRangeIndex index){this.paths=paths;this.http=http;this.bundle=bundle;this.index=index;}
    /// <summary>
    /// A JSON literal null gives a null result, which is turned into an exception here.
    /// </summary>
    public static TextureRangeIndex Load(string file)=>JsonSerializer.Deserialize<TextureRangeIndex>(File.ReadAllBytes(file),Json.Options)??throw new InvalidDataException("Missing visual pack download index.");
    /// <summary>
    /// Because the bundle hash is in the name, a new bundle gets a new archive path instead of
    /// reusing one built from an older bundle.
    /// </summary>
    public string Archive(string id){TexturePackService.Definition(id);return Path.Combine(paths.Downloads,id+"-"+bundle.Sha256+".zip");}
    private string Completion(string id){return Archive(id)+".installed";}
    public void MarkInstalled(string id, string directory) { Ordinary(Completion(id)); AtomicFile.Write(Completion(id), Encoding.UTF8.GetBytes(directory)); }
    /// <summary>
    /// This is true only when the marker exists, is under 32 KiB so the read stays bounded, and
    /// holds exactly this directory. A marker written for another directory counts as not
    /// completed.
    /// </summary>
    public bool Completed(string id, string directory) { string file = Completion(id); Ordinary(file); return File.Exists(file) && new FileInfo(file).Length < 32 * 1024 && File.ReadAllText(file) == directory; }
    /// <summary>
    /// Slice caches are named by the slice hash, not the pack id, so a slice with the same hash
    /// maps to one file.
    /// </summary>
    private string Chunk(TextureRange range)=>Path.Combine(paths.Downloads,"visual-range-"+range.Sha256+".part");
    public List<TextureRangeFile> Files(string id)=>Ranges(id).SelectMany(range=>range.Files).ToList();
    /// <summary>
    /// The index is accepted only for schema 1, for this bundle, and with 1 to 1000 slices for the
    /// pack. Slices must be ascending and must not overlap. For example, a slice at offset 100 with
    /// 50 bytes sets previous to 150, so the next one must start at 150 or later.
    /// </summary>
    private List<TextureRange> Ranges(string id)
    {
        TexturePackDefinition definition=TexturePackService.Definition(id);
        if(index.Schema!=1||index.BundleSha256!=bundle.Sha256||!index.Packs.TryGetValue(id,out List<TextureRange>? ranges)||ranges.Count<1||ranges.Count>1000)throw new InvalidDataException("The visual pack download index needs a launcher update.");
        HashSet<string> seen=new(StringComparer.OrdinalIgnoreCase);long total=0,previous=0;
        foreach(TextureRange range in ranges)
        {
            // Comparing Offset against bundle.Bytes minus range.Bytes avoids overflowing Offset
            // plus Bytes. With a bundle of 1000 bytes and a 200-byte slice, the highest allowed
            // offset is 800.
            if(range.Offset<previous||range.Bytes<1||range.Bytes>64*1024*1024||range.Offset>bundle.Bytes-range.Bytes||!Hash(range.Sha256)||range.Files.Count<1||range.Files.Count>20000)throw new InvalidDataException("Invalid visual pack byte range.");
            previous=range.Offset+range.Bytes;long cursor=range.Offset;
            // Files inside a slice are kept ordered and non-overlapping by cursor, and each must
            // end within the slice. Paths must fit the ROM folder pattern and be unique ignoring
            // case. CompressedBytes is the size within the slice, and Bytes is the inflated size,
            // capped at 256 MiB.
            foreach(TextureRangeFile file in range.Files)
                if(!Regex.IsMatch(file.Path,@"^ROM(?:[2-9]|[1-9][0-9])?/[0-9]{1,4}/[0-9]{1,4}\.DAT$",RegexOptions.IgnoreCase)||!seen.Add(file.Path)||file.Offset<cursor||file.CompressedBytes<1||file.Offset>previous-file.CompressedBytes||file.Bytes<1||file.Bytes>256*1024*1024||!Hash(file.Sha256))throw new InvalidDataException("Invalid visual pack file index.");
                else {cursor=file.Offset+file.CompressedBytes;total=checked(total+file.Bytes);}
        }
        // The checked sum throws on overflow instead of wrapping, and both the file count and the
        // byte total must match the definition exactly.
        if(seen.Count!=definition.ExpectedFiles||total!=definition.ExpectedBytes)throw new InvalidDataException("The visual pack index is incomplete.");
        return ranges;
    }
    /// <summary>
    /// Only lowercase hex is accepted, even though later hash comparisons ignore case.
    /// </summary>
    private static bool Hash(string value)=>Regex.IsMatch(value,"^[a-f0-9]{64}$");
    /// <summary>
    /// Walks from the full path up to the root and rejects any existing component that is a reparse
    /// point. Components that do not exist are skipped.
    /// </summary>
    private static void Ordinary(string file)
    {
        for(string? item=Path.GetFullPath(file);item!=null;item=Path.GetDirectoryName(item))
            if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Visual download caches cannot use links or junctions.");
    }
    public async Task<string> Prepare(string id,IProgress<UpdateProgress>? progress,CancellationToken ct)
    {
        // An existing archive is returned as is, without checking its content again.
        List<TextureRange> ranges=Ranges(id);string target=Archive(id);Ordinary(target);if(File.Exists(target))return target;
        string staging=target+".building";Ordinary(staging);long expected=ranges.Sum(range=>range.Bytes),received=0;
        try
        {
            // ZipFile.Open in Create mode will not open an existing file, so a staging file left
            // by an interrupted run is removed first.
            if(File.Exists(staging))File.Delete(staging);
            using(ZipArchive zip=ZipFile.Open(staging,ZipArchiveMode.Create))foreach(TextureRange range in ranges)
            {
                ct.ThrowIfCancellationRequested();string chunk=Chunk(range);Ordinary(chunk);byte[] data;
                // A cached slice is reused only when both its length and its hash match. Otherwise
                // it is downloaded again and overwritten.
                if(File.Exists(chunk)&&new FileInfo(chunk).Length==range.Bytes)
                {
                    data=await File.ReadAllBytesAsync(chunk,ct);
                    if(!Convert.ToHexString(SHA256.HashData(data)).Equals(range.Sha256,StringComparison.OrdinalIgnoreCase))data=await Fetch(range,progress,received,expected,ct);
                }
                else data=await Fetch(range,progress,received,expected,ct);
                // Saving each verified slice lets a later run resume from the slices already
                // completed.
                AtomicFile.Write(chunk,data);
                foreach(TextureRangeFile file in range.Files)
                {
                    // Each file's deflate data is a window into the slice. For a slice at 1000 and
                    // a file at 1200 with 300 compressed bytes, the window is data[200..500). The
                    // checked cast throws if the gap exceeds int.
                    ct.ThrowIfCancellationRequested();using MemoryStream all=new(data,checked((int)(file.Offset-range.Offset)),file.CompressedBytes,false);using DeflateStream input=new(all,CompressionMode.Decompress);using Stream output=zip.CreateEntry(file.Path,CompressionLevel.Fastest).Open();byte[] buffer=new byte[1024*1024];long copied=0;using IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);int read;
                    // Output is counted while streaming, so a file is stopped as soon as it passes
                    // its declared size.
                    while((read=await input.ReadAsync(buffer,ct))>0){copied+=read;if(copied>file.Bytes)throw new InvalidDataException("The author pack exceeds its approved file size.");hash.AppendData(buffer,0,read);await output.WriteAsync(buffer.AsMemory(0,read),ct);}
                    // On failure the finally block deletes the staging zip, and the final archive
                    // is never touched.
                    if(copied!=file.Bytes||!Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("A visual pack file failed verification. Your installed packs were kept.");
                }
                received+=range.Bytes;progress?.Report(new UpdateProgress("Preparing "+TexturePackService.Definition(id).Name+" archive…",65*received/(double)expected));
            }
            // The zip is disposed before this move, which leaves no staging file for the finally
            // block to remove.
            ct.ThrowIfCancellationRequested();File.Move(staging,target,true);return target;
        }
        finally { if(File.Exists(staging))File.Delete(staging); }
    }
    private async Task<byte[]> Fetch(TextureRange range,IProgress<UpdateProgress>? progress,long received,long expected,CancellationToken ct)
    {
        byte[] local=new byte[range.Bytes];Uri current=new(bundle.Url);
        for(int redirects=0;;redirects++)
        {
            // Every hop must use https with no user info and stay on the bundle's host or a
            // googleusercontent.com subdomain.
            if(current.Scheme!="https"||current.UserInfo.Length>0||(current.Host!=new Uri(bundle.Url).Host&&!current.Host.EndsWith(".googleusercontent.com",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Unsupported author download redirect.");
            using HttpRequestMessage request=new(HttpMethod.Get,current);request.Headers.Range=new(range.Offset,range.Offset+range.Bytes-1);
            using HttpResponseMessage response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
            // A relative Location is resolved against the current URI. Once five redirects have
            // been followed, a further redirect throws.
            if((int)response.StatusCode>=300&&(int)response.StatusCode<400){if(redirects>=5||response.Headers.Location==null)throw new HttpRequestException("The author's download is unavailable.");current=new(current,response.Headers.Location);continue;}
            response.EnsureSuccessStatusCode();var contentRange=response.Content.Headers.ContentRange;
            if(response.StatusCode!=System.Net.HttpStatusCode.PartialContent||contentRange?.From!=range.Offset||contentRange.To!=range.Offset+range.Bytes-1||contentRange.Length!=bundle.Bytes||response.Content.Headers.ContentType?.MediaType?.StartsWith("text/",StringComparison.OrdinalIgnoreCase)==true)throw new HttpRequestException("Google Drive cannot provide this pack download right now. Use the author page, extract the bundle and choose Import folder.");
            await using Stream stream=await response.Content.ReadAsStreamAsync(ct);int total=0;
            // Reads continue until the buffer is full, and an early end of stream throws. Progress
            // adds these bytes to those from earlier slices, on a scale of 0 to 65.
            while(total<local.Length){int read=await stream.ReadAsync(local.AsMemory(total),ct);if(read==0)throw new IOException("The pack download was interrupted. Try again to resume completed parts.");total+=read;progress?.Report(new UpdateProgress("Downloading from PixelForge: "+(received+total)/1048576+" / "+expected/1048576+" MiB",65*(received+total)/(double)expected));}
            // One extra read must hit the end of the stream, so a body longer than the slice also
            // fails.
            if(await stream.ReadAsync(new byte[1],ct)!=0||!Convert.ToHexString(SHA256.HashData(local)).Equals(range.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The author download changed or failed verification. Check for a launcher update.");
            return local;
        }
    }
    public void Clear(string id)
    {
        // Ranges validates the index first, so an invalid index throws before any file is deleted.
        foreach(string item in new[]{Archive(id),Archive(id)+".building"}.Concat(Ranges(id).Select(Chunk)).Append(Completion(id)))
        { Ordinary(item); if(File.Exists(item))File.Delete(item); }
    }
}
