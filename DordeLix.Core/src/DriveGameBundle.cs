/*
 * Holds one bundle's file id, SHA-256, size and byte count per chunk hash.
 */
namespace DordeLix.Core;
public sealed record DriveGameBundle(string FileId,string Sha256,long Bytes,Dictionary<string,long> Chunks);
