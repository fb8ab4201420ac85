/*
 * Immutable value pairing a service name with its state text.
 */
namespace DordeLix.Core;

public sealed record ServiceStatus(string Name, string State);
