using System.Security.Cryptography;
using System.Text.Json;
namespace DordeLix.Core;

public sealed partial class TexturePackService
{
    /// <summary>
    /// Copies every input into a new pack folder, verifying sizes and hashes on the way, and only
    /// then switches the pack's receipt to it. Until that switch the previous install and receipt
    /// stay as they were.
    /// </summary>
    private async Task<TextureInstall> Install(TexturePackDefinition definition, List<Input> inputs, string source,
        IProgress<UpdateProgress>? progress, CancellationToken ct, Func<bool>? gameRunning, string patchVersion)
    {
        // Inputs are rejected before any disk work: none, more than 20000, any empty file, the
        // same path twice, or a total above the pack's maximum.
        if (inputs.Count == 0)
            throw new InvalidDataException("No DAT files were found. Choose the pack folder containing ROM (and ROM2, ROM3, etc.).");
        if (inputs.Count > 20000)
            throw new InvalidDataException("This folder has too many DAT files for one visual pack. Choose just the extracted mod folder.");
        if (inputs.Any(i => i.Bytes < 1))
            throw new InvalidDataException("The pack contains an empty DAT file. Download or extract it again.");
        // Paths are compared case-insensitively because two spellings of one DAT would target the
        // same file, and the second CreateNew below would fail partway through the copy.
        if (inputs.Select(i => i.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != inputs.Count)
            throw new InvalidDataException("The pack contains the same DAT file twice. Choose just one pack folder.");
        long total = 0;
        // checked makes an overflowing total throw OverflowException instead of wrapping to a
        // small value that would pass the size limit.
        foreach (var input in inputs) total = checked(total + input.Bytes);
        if (total > definition.MaximumBytes)
            throw new InvalidDataException($"This folder is larger than {definition.Name} can be. Choose just that pack's folder.");
        // Space and the running game are both checked before the new folder exists, so failing
        // here leaves nothing to clean up.
        NeedSpace(total);
        CheckGame(gameRunning);
        Directory.CreateDirectory(PackRoot);
        // The folder name is the form Installed accepts: the pack id and 32 hex digits.
        var directory = Path.Combine(PackRoot, definition.Id + "-" + Guid.NewGuid().ToString("N"));
        // Stays false until the receipt is written; the finally block deletes the new folder only
        // while it is false.
        var committed = false;
        try
        {
            Directory.CreateDirectory(directory);
            NoLinks(directory);
            var files = new List<TextureFile>();
            var buffer = new byte[1024 * 1024];
            foreach (var input in inputs)
            {
                ct.ThrowIfCancellationRequested();
                var target = Path.Combine(directory, input.Path);
                // The target is checked against the new pack folder before any directory is
                // created for it.
                UpdateService.SafeChild(directory, target);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long written = 0;
                await using (var reader = input.Open())
                await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, true))
                {
                    int read;
                    while ((read = await reader.ReadAsync(buffer, ct)) > 0)
                    {
                        // The size is enforced while copying, so a file that grew since the scan
                        // stops before the extra bytes are written.
                        written += read;
                        if (written > input.Bytes) throw new InvalidDataException($"{input.Path} changed while it was copied. Your previous {definition.Name} files were kept.");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    }
                }
                var sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                // Together with the in-loop check, this catches a file that shrank: fewer bytes
                // than scanned is rejected just like more.
                if (written != input.Bytes)
                    throw new InvalidDataException($"{input.Path} changed while it was copied. Your previous {definition.Name} files were kept.");
                // Imported inputs carry no expected hash, so for them only the size is verified;
                // the computed hash is still recorded.
                if (input.ExpectedHash is not null && !sha256.Equals(input.ExpectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("A visual pack file failed verification. Your installed packs were kept.");
                files.Add(new(input.Path, input.Bytes, sha256));
                // Install progress fills 65 to 100 percent; for example, 5 of 10 files reports
                // 82.5.
                progress?.Report(new($"Installing {definition.Name}: {files.Count} / {inputs.Count} files", 65 + 35.0 * files.Count / inputs.Count));
            }
            // The game is checked again because copying can take long enough for it to be started;
            // the receipt switch below is the last point to stop.
            CheckGame(gameRunning);
            string? previous = null;
            // A damaged old receipt only means there is no old folder to clean up.
            try { previous = Installed(definition.Id)?.Directory; }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException or OverflowException or ArgumentException) { }
            // The receipt records every file with its size and lowercase hash, which Installed
            // later checks against.
            var install = new TextureInstall(definition.Id, directory, total, source, files, patchVersion);
            var pointer = Pointer(definition.Id);
            NoLinks(pointer);
            // This write is the commit: from here the receipt names the new folder, and the old
            // one is no longer referenced.
            AtomicFile.Write(pointer, JsonSerializer.SerializeToUtf8Bytes(install, Json.Options));
            // Set immediately after the write so a failure deleting the old folder cannot remove
            // the freshly committed one.
            committed = true;
            if (previous is not null)
            {
                // Failure to delete the old folder is logged but not thrown, because the new
                // install is already committed.
                try { Directory.Delete(previous, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { paths.Log("Previous visual pack cleanup deferred: " + ex.GetType().Name); }
            }
            progress?.Report(new($"{definition.Name} is installed.", 100));
            return install;
        }
        finally
        {
            if (!committed)
            {
                try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { paths.Log("Incomplete visual pack cleanup deferred: " + ex.GetType().Name); }
            }
        }
    }
}
