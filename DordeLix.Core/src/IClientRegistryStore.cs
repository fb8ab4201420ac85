/*
 * Abstracts reading and writing named registry values under a key.
 */
using Microsoft.Win32;

namespace DordeLix.Core;

public interface IClientRegistryStore {
    object? Read(string key, string name);

    void Write(string key, string name, object value, RegistryValueKind kind);
}
