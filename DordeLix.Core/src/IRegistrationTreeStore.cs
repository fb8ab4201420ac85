/*
 * Abstracts loading, saving and deleting a RegistrationTree at a registry hive and path, or
 * removing one named value there.
 */
using Microsoft.Win32;

namespace DordeLix.Core;

public interface IRegistrationTreeStore {
    RegistrationTree? Read(RegistryHive hive, string path);

    void Write(RegistryHive hive, string path, RegistrationTree tree);

    void DeleteValue(RegistryHive hive, string path, string name);

    void Delete(RegistryHive hive, string path);
}
