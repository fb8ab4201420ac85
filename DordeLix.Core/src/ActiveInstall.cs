/*
 * Describes an installed release by its directory, revision number and version string.
 */
namespace DordeLix.Core;

public sealed record ActiveInstall(string Directory, long Revision, string Version);
