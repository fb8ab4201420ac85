/*
 * Contract for writing and restoring game paths and registering components. The last three members
 * have defaults: no component counts as registered, and the others do nothing.
 */
using System.Runtime.Versioning;
using DordeLix.Core;

namespace DordeLix.Core;

public interface IClientRegistrationTarget
{
    void CheckConflicts(GameDirectories selected);
    void WritePaths(GameDirectories selected);
    void RestorePaths();
    Task Component(string path, bool unregister);
    bool ComponentAlreadyRegistered(string path) => false;
    void InitializeDefaults(GameDirectories selected) { }
    void VerifyResult(GameDirectories selected) { }
}
