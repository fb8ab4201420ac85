/*
 * Immutable value pairing an account username with its character count.
 */
namespace DordeLix.Core;

public sealed record AccountIdentity(string Username, int CharacterCount);
