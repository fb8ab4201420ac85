using System.IO;

namespace DordeLix.Core;

/// <summary>
/// Keeps the list of new installations that may not be played until their updates are verified. The
/// list is stored in the launcher settings.
/// </summary>
public sealed class FreshInstallUpdateGate(ProfileStore store, LauncherSettings settings)
{
    public const string RetryMessage = "This new installation still needs its approved game updates. Open Updates and choose Check & install game updates before playing.";
    private static string Normalize(string directory)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        string boundary = full;
        while (!Directory.Exists(boundary)) boundary = Path.GetDirectoryName(boundary) ?? throw new ArgumentException("Invalid game installation path.");
        // Resolves the nearest existing ancestor and then joins the missing tail, so paths that do
        // not exist yet still compare consistently with existing ones.
        return Path.TrimEndingDirectorySeparator(Path.Combine(PhysicalPaths.Resolve(boundary), Path.GetRelativePath(boundary, full)));
    }
    public bool IsPending(string directory) => settings.PendingFreshInstallUpdates.Any(x => string.Equals(Normalize(x), Normalize(directory), StringComparison.OrdinalIgnoreCase));
    public void Begin(string directory) { if (!IsPending(directory)) settings.PendingFreshInstallUpdates.Add(Normalize(directory)); store.Save(settings); }
    public void RequireReady(string directory) { if (IsPending(directory)) throw new InvalidOperationException(RetryMessage); }
    public async Task Verify(string directory, Func<Task> verifyCurrentFiles, CancellationToken ct = default)
    {
        if (!IsPending(directory)) return;
        await verifyCurrentFiles();
        ct.ThrowIfCancellationRequested();
        // The in-memory list is rolled back when saving fails, so the gate stays closed and
        // matches the file on disk.
        var previous = settings.PendingFreshInstallUpdates.ToList();
        settings.PendingFreshInstallUpdates.RemoveAll(x => string.Equals(Normalize(x), Normalize(directory), StringComparison.OrdinalIgnoreCase));
        try { store.Save(settings); }
        catch { settings.PendingFreshInstallUpdates = previous; throw; }
    }
}
