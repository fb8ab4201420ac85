/*
 * Opens a package's zip archive, checks that its entries match the package file list exactly, then
 * extracts single patch files from it. The constructor fills the shared entry and file maps that
 * Extract reads. Extract streams one entry to a new file within its approved size, then checks its
 * SHA-256. Dispose closes the zip.
 */
using System.IO.Compression;
namespace DordeLix.Core;
public sealed class GameRepairArchive:IDisposable
{
    private readonly ZipArchive zip;
    private readonly Dictionary<string,ZipArchiveEntry> entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string,ClientFile> files;
    public GameRepairArchive(string verifiedArchive,ClientPackage package)
    {
        GameClientService.NoLinks(verifiedArchive);
        zip = ZipFile.OpenRead(verifiedArchive);
        try
        {
            // ToDictionary throws on duplicate paths, so each package path appears once.
            files = package.Files.ToDictionary(f=>"SquareEnix/"+f.Path,StringComparer.OrdinalIgnoreCase);
            // The counts are equal, each entry name is unique and each is found in the package, so
            // entries and package files match one to one.
            if(zip.Entries.Count!=files.Count)throw new InvalidDataException("The repair archive has an unexpected file list.");
            // The upper 16 bits hold Unix mode bits, and type 0xA000 marks a symbolic link.
            foreach(var e in zip.Entries) if(!entries.TryAdd(e.FullName,e)||!files.TryGetValue(e.FullName,out var f)||e.Length!=f.Bytes||(e.ExternalAttributes>>16&0xF000)==0xA000)throw new InvalidDataException("The repair archive contains unexpected, duplicate or linked files.");
        }
        catch{zip.Dispose();throw;}
    }
    public async Task Extract(GamePatchFile file,string output,CancellationToken ct)
    {
        GamePatchManifest.SafePath(file.Path);
        // A patch path such as "a/b.dat" maps to "SquareEnix/FINAL FANTASY XI/a/b.dat".
        string key="SquareEnix/FINAL FANTASY XI/"+file.Path;
        if(!files.TryGetValue(key,out var expected)||expected.Sha256!=file.Sha256||expected.Bytes!=file.Bytes)throw new InvalidDataException("The original archive does not contain this file's current approved version.");
        GameClientService.NoLinks(output);
        {
            // CreateNew fails if the output already exists. The lookup above guarantees that
            // entries holds this key.
            await using var input=entries[key].Open();await using var target=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None,64*1024,true);var buffer=new byte[64*1024];long done=0;int n;
            // Stops as soon as the running total passes the approved size, so an oversized entry
            // is never fully written.
            while((n=await input.ReadAsync(buffer,ct))>0){done+=n;if(done>file.Bytes)throw new InvalidDataException("Repair file exceeds its approved size.");await target.WriteAsync(buffer.AsMemory(0,n),ct);}
            if(done!=file.Bytes)throw new InvalidDataException("The repair file is incomplete.");
        }
        if(await GamePatchService.FileHash(output,ct)!=file.Sha256)throw new InvalidDataException("The repaired file failed verification.");
    }
    public void Dispose()=>zip.Dispose();
}
