/*
 * Immutable records hold data about a texture patch, single texture files, and an install whose
 * Files list holds TextureFile records.
 */
using System.Collections.Generic;

namespace DordeLix.Core;

public sealed record TexturePatch(string FileName, long Bytes, string Sha256, string Version, int Files, long DatBytes, int ResultFiles, long ResultBytes);

public sealed record TextureFile(string Path, long Bytes, string Sha256);

/// <summary>
/// PatchVersion may be left out when constructing; it then holds an empty string.
/// </summary>
public sealed record TextureInstall(string Id, string Directory, long Bytes, string Source, List<TextureFile> Files, string PatchVersion = "");
