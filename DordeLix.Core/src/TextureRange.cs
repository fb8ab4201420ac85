namespace DordeLix.Core;

/// <summary>One range inside a pack.</summary>
public sealed record TextureRange(long Offset, int Bytes, string Sha256, List<TextureRangeFile> Files);
