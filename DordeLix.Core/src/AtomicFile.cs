/*
 * Writes a file by first writing a uniquely named temporary file beside it, then moving it over
 * the target in one step.
 */
namespace DordeLix.Core;

public static class AtomicFile
{
    public static void Write(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, content);
            File.Move(temporary, path, true);
        }
        finally
        {
            // The temporary file still exists here only if the write or the move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
