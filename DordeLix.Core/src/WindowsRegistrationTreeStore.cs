/*
 * Reads, writes and deletes registry key trees through the 32-bit registry view, turning each key
 * into a RegistrationTree of captured values and child trees. Read and Write both recurse through
 * subkeys. Each operation opens its own base key and disposes of it.
 */
using Microsoft.Win32;

namespace DordeLix.Core;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsRegistrationTreeStore : IRegistrationTreeStore
{
    public RegistrationTree? Read(RegistryHive hive, string path)
    {
        // Every method uses the 32-bit view, so paths resolve where 32-bit programs see them.
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
        using var key = baseKey.OpenSubKey(path);
        // A missing key yields null rather than an empty tree.
        return key is null ? null : Read(key);
    }

    public void Delete(RegistryHive hive, string path)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
        // The whole subtree goes, and a missing key is ignored.
        baseKey.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
    }

    public void DeleteValue(RegistryHive hive, string path, string name)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
        using var key = baseKey.OpenSubKey(path, writable: true);
        if (key is null) return;
        key.DeleteValue(name, throwOnMissingValue: false);
    }

    public void Write(RegistryHive hive, string path, RegistrationTree tree)
    {
        var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
        try
        {
            Populate(path, tree);
        }
        finally
        {
            root?.Dispose();
        }
        return;

        void Populate(string keyPath, RegistrationTree node)
        {
            // CreateSubKey opens an existing key, so its values absent from the tree remain.
            using var key = root.CreateSubKey(keyPath, writable: true);
            foreach (var value in node.Values)
                key.SetValue(value.Name, value.RestoreValue(), value.Kind);

            foreach (var child in node.Children)
                Populate(keyPath + @"\" + child.Key, child.Value);
        }
    }

    internal static RegistrationTree Read(RegistryKey node)
    {
        var values = node.GetValueNames()
            .Select(n => RegistrationValue.Capture(n, node.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames), node.GetValueKind(n)))
            .ToList();
        var children = node.GetSubKeyNames().ToDictionary(n => n, n =>
        {
            using var child = node.OpenSubKey(n)!;
            return Read(child);
        }, StringComparer.OrdinalIgnoreCase);
        return new RegistrationTree(values, children);
    }
}
