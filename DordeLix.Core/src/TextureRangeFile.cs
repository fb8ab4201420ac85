/*
 * Locates one file within a range: offset, compressed and plain sizes, hash.
 */
namespace DordeLix.Core;

public sealed record TextureRangeFile(string Path, long Offset, int CompressedBytes, int Bytes, string Sha256);
