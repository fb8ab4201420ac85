namespace DordeLix.Core;

/// <summary>The bundle's range index: the <see cref="TextureRange"/>s of each pack.</summary>
public sealed record TextureRangeIndex(int Schema, string BundleSha256, Dictionary<string, List<TextureRange>> Packs);
