/*
 * Declares the data shapes for release manifests, their packages and modules, player profiles,
 * launcher settings and progress messages, with no logic of their own. The manifest-side types are
 * records with init-only properties, so after creation they can only change through `with` copies.
 * Profiles and settings are mutable classes. Strings default to empty and collections to empty
 * instances, so a freshly created object has no null members apart from ProtectedPassword.
 */
using System;
using System.Collections.Generic;

namespace DordeLix.Core;

public sealed record ModuleInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "addon";
    public string LoadName { get; init; } = "";
    public string Description { get; init; } = "";
    public string Version { get; init; } = "";
    public string SourceUrl { get; init; } = "";
    public bool Required { get; init; } = false;
    /// <summary>
    /// Defaults to the shared empty array, so a module with no listed dependencies can be iterated
    /// without a null check.
    /// </summary>
    public string[] Dependencies { get; init; } = Array.Empty<string>();
}

public sealed record PackageInfo
{
    public string Id { get; init; } = "";
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Bytes { get; init; }
    public string StripPrefix { get; init; } = "";
}

public sealed record ReleaseManifest
{
    public int Schema { get; init; } = 1;
    public long Revision { get; init; }
    public string Version { get; init; } = "";
    public string AshitaVersion { get; init; } = "";
    public string XiloaderVersion { get; init; } = "";
    public string XiloaderProtocol { get; init; } = "";
    public string XiloaderSha256 { get; init; } = "";
    public string MinimumLauncherVersion { get; init; } = "0.1.0";
    public string PublishedAt { get; init; } = "";
    public string Notes { get; init; } = "";
    public List<PackageInfo> Packages { get; init; } = new();
    public List<ModuleInfo> Modules { get; init; } = new();
}

public sealed class PlayerProfile
{
    /// <summary>
    /// Each new profile gets a fresh GUID formatted as 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "My adventurer";
    public string Username { get; set; } = "";
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int MenuWidth { get; set; } = 1280;
    public int MenuHeight { get; set; } = 720;
    public bool Borderless { get; set; } = true;
    public Dictionary<string,int> GameOptions { get; set; } = new();
    /// <summary>
    /// Lookups are ordinal and ignore case, so "Foo" and "foo" count as the same module. Assigning
    /// a new set through the setter replaces this comparer with whichever one that set uses.
    /// </summary>
    public HashSet<string> EnabledModules { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> EnabledTexturePacks { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Nullable, unlike the other strings, so a profile can hold no stored password at all.
    /// </summary>
    public string? ProtectedPassword { get; set; }
}

public sealed class LauncherSettings
{
    public int Schema { get; set; } = 1;
    public string SelectedProfileId { get; set; } = "";
    public bool UpdateOnSignIn { get; set; } = true;
    public bool UpdateOnStartup { get; set; } = false;
    public string GameDirectory { get; set; } = "";
    public string PlayOnlineDirectory { get; set; } = "";
    public string ClientInstallDirectory { get; set; } = "";
    public List<string> PendingFreshInstallUpdates { get; set; } = new();
    public List<PlayerProfile> Profiles { get; set; } = new();
}

/// <summary>
/// When a caller passes only a message, Percent is -1.
/// </summary>
public sealed record UpdateProgress(string Message,double Percent=-1);
