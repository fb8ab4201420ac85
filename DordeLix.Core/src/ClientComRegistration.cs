/*
 * Captures, clears, restores and exports the registry keys for a fixed set of client COM classes,
 * interfaces and type libraries, plus three install-folder keys, in both the local-machine and
 * current-user hives. RegistrationReplacement reads every path through the injected store once, at
 * construction, and keeps those trees in Keys. Clear then removes the COM keys and two install
 * values. Restore deletes each path and writes its captured tree back. SaveBackup writes the same
 * snapshot as JSON and as a .reg script built by ExportReg, while RegistrationValue turns each
 * value into kind-specific bytes and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DordeLix.Core;

public sealed record ClientComClass(string Id, string File, string ProgId, string TypeLib);
public static class ClientComCatalog
{
    public static IReadOnlyList<ClientComClass> Classes { get; } =
    [
        new("{0DF0E951-D03C-4A94-90EF-40AE60668F5F}", "FFXi.dll", "FFXi.FxFileManager", "{989D7900-6236-11D4-80E9-00105A81E890}"),
        new("{1027DC46-750D-4B1F-8834-1D25B8BEBAB8}", "FFXiMain.dll", "FFXiMain.GameMain", "{4CFFC456-9368-4CA4-9435-B65E7A5674ED}"),
        new("{3501F5DD-7894-42DF-866A-A2B6527D8049}", "polcore.dll", "POLCore.POLCoreCom", "{3B0B8E16-C984-4792-ADD7-C23C75127DFD}"),
        new("{40555AAE-53AD-4ABC-AE65-8441755E7D69}", "app.dll", "App.PolAppCom", "{31F10EC9-53B2-40C6-84F1-CD703E05AA93}"),
        new("{989D790D-6236-11D4-80E9-00105A81E890}", "FFXi.dll", "FFXi.FFXiEntry", "{989D7900-6236-11D4-80E9-00105A81E890}"),
        new("{E636B693-A5A7-4161-9F02-D769178DE989}", "FFXiVersions.dll", "FFXiVersions.FFXiVersion", "{75AA93EE-48B1-4A54-B570-6E717178C49F}")
    ];

    public static IReadOnlyList<string> Interfaces { get; } =
        ["{0B197CB5-DAFD-48B8-97D2-71E0A776AE4C}",
         "{7314D65B-C19E-4385-BAC5-8D44903D6BA9}",
         "{989D790E-6236-11D4-80E9-00105A81E890}",
         "{B46023C2-2EC9-435D-AC2A-DD42CDA05F5D}"];

    /// <summary>
    /// Builds hive-relative paths in three groups: a CLSID key per class, then each class's ProgId
    /// key, its ".1" key and its TypeLib key, then an Interface key per id. Distinct drops
    /// case-insensitive repeats and keeps first-seen order. Two classes share a type library, so
    /// the six classes and four interfaces give 27 paths, not 28.
    /// </summary>
    public static IEnumerable<string> ClassKeys =>
        Classes.Select(c => @"SOFTWARE\Classes\CLSID\" + c.Id)
               .Concat(Classes.SelectMany(c => new[] {
                   @"SOFTWARE\Classes\" + c.ProgId,
                   @"SOFTWARE\Classes\" + c.ProgId + ".1",
                   @"SOFTWARE\Classes\TypeLib\" + c.TypeLib }))
               .Concat(Interfaces.Select(id => @"SOFTWARE\Classes\Interface\" + id))
               .Distinct(StringComparer.OrdinalIgnoreCase);
}
/// <summary>
/// The byte-preserving data contract for one client COM registry state.
/// </summary>
/// <param name="Name">The value name, with the empty string denoting a key default value.</param>
/// <param name="Kind">The exact <see cref="RegistryValueKind"/>; recognized numeric kinds are preserved.</param>
/// <param name="Data">The restoration-critical value bytes, preserving every nonstandard byte.</param>
[SupportedOSPlatform("windows")]
public sealed record RegistrationValue(string Name, RegistryValueKind Kind, byte[] Data)
{
    /// <summary>
    /// Strings become UTF-16LE bytes, and DWord and QWord go through BitConverter in machine byte
    /// order, so a DWord of 1 is 01 00 00 00 on little-endian hardware. Multi-strings become a
    /// UTF-8 JSON array, and None and Binary keep the array itself. Each cast must match the
    /// object's runtime type, and any other kind throws instead of being skipped.
    /// </summary>
    public static RegistrationValue Capture(string name, object value, RegistryValueKind kind)
        => new(name, kind, kind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString => Encoding.Unicode.GetBytes((string)value),
            RegistryValueKind.DWord => BitConverter.GetBytes((int)value),
            RegistryValueKind.QWord => BitConverter.GetBytes((long)value),
            RegistryValueKind.MultiString => JsonSerializer.SerializeToUtf8Bytes((string[])value),
            RegistryValueKind.None or RegistryValueKind.Binary => (byte[])value,
            _ => throw new InvalidDataException("An unsupported registry value prevents a complete backup.")
        });

    /// <summary>
    /// Reverses Capture with the same kind switch. BitConverter throws when Data is shorter than 4
    /// bytes for DWord or 8 bytes for QWord. Binary and None return Data itself.
    /// </summary>
    public object RestoreValue() => Kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString => Encoding.Unicode.GetString(Data),
        RegistryValueKind.DWord => BitConverter.ToInt32(Data),
        RegistryValueKind.QWord => BitConverter.ToInt64(Data),
        RegistryValueKind.MultiString => JsonSerializer.Deserialize<string[]>(Data),
        RegistryValueKind.None or RegistryValueKind.Binary => Data,
        _ => throw new InvalidDataException("Unsupported registry backup value.")
    };
}

/// <summary>A complete subtree of non-link keys and values under one registry path.</summary>
/// <param name="Values">All values directly contained by this node.</param>
/// <param name="Children">Immediate child keys keyed by their names.</param>
public sealed record RegistrationTree(List<RegistrationValue> Values, Dictionary<string, RegistrationTree> Children);

/// <summary>One PlayOnline or COM registry root backed by a structurally complete snapshot.</summary>
/// <param name="Hive">The registry root, either local machine or current user.</param>
/// <param name="Path">The full root-relative key path used exactly for restore.</param>
/// <param name="Tree">The complete tree, or null when the root was absent.</param>
public sealed record RegistrationKey(RegistryHive Hive, string Path, RegistrationTree? Tree);

/// <summary>Replaces all configured client registration trees and restores exact snapshots.</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistrationReplacement(IRegistrationTreeStore store)
{
    /// <summary>
    /// The snapshot is taken once, while the constructor runs, so Clear does not alter it and
    /// Restore returns to the state seen at construction. Local-machine entries come first, then
    /// current-user ones, each as install keys then class keys: 30 paths per hive, 60 entries.
    /// </summary>
    public IReadOnlyList<RegistrationKey> Keys { get; } =
        new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }.SelectMany(hive =>
            InstallKeys.Concat(ClientComCatalog.ClassKeys).Select(path => new RegistrationKey(hive, path, store.Read(hive, path)))).ToList();

    /// <summary>
    /// Each of the three region names gives one InstallFolder key under SOFTWARE.
    /// </summary>
    public static IEnumerable<string> InstallKeys =>
        new[] { "PlayOnlineUS", "PlayOnlineEU", "PlayOnline" }.Select(region => @"SOFTWARE\" + region + @"\InstallFolder");

    /// <summary>
    /// In both hives, only the values 0001 and 1000 are removed from the install keys, while each
    /// COM path is passed to Delete. Keys is neither read nor changed.
    /// </summary>
    public void Clear()
    {
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var path in InstallKeys)
                foreach (var name in new[] { "0001", "1000" })
                    store.DeleteValue(hive, path, name);
            foreach (var path in ClientComCatalog.ClassKeys)
                store.Delete(hive, path);
        }
    }

    public void Restore()
    {
        foreach (var key in Keys)
        {
            // The delete runs for every entry, present at snapshot time or not, so a key that was
            // absent then is removed again; only captured trees are written back.
            store.Delete(key.Hive, key.Path);
            if (key.Tree is not null) store.Write(key.Hive, key.Path, key.Tree);
        }
    }

    /// <summary>
    /// Produces regedit-format text. For each entry of Keys it writes a deletion stanza, then, when
    /// a tree was captured, the key and all its descendants.
    /// </summary>
    public string ExportReg()
    {
        // Backslashes and quotes are escaped, so a name a"b is written "a\"b". Names holding NUL,
        // CR or LF throw, because the line format cannot carry them.
        static string Escape(string s) => s.Any(p => p is '\0' or '\n' or '\r') ? throw new InvalidDataException("A registry name cannot be exported safely.") : s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // Produces lower-case two-digit hex joined by commas, so bytes 0x41 0x00 become 41,00.
        static string Hex(byte[] data) => string.Join(",", data.Select(x => x.ToString("x2")));
        var output = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n");

        // Writes the header, values and a blank line, then recurses with the child name appended,
        // so parents always precede their children.
        void Tree(string path, RegistrationTree tree)
        {
            output.Append('[').Append(path).Append("]\r\n");
            foreach (var value in tree.Values)
            {
                // An empty name is the key's default value, written as @.
                output.Append(value.Name.Length == 0 ? "@" : "\"" + Escape(value.Name) + "\"").Append('=');
                // String kinds are written as hex from the decoded value, so data needs no
                // escaping. A String "A" gives hex(1):41,00,00,00, including its UTF-16 NUL
                // terminator. A multi-string of a and b encodes a, NUL, b, NUL, NUL. DWord prints
                // through uint, so -1 becomes ffffffff. QWord, None and Binary reuse the stored
                // bytes.
                output.Append(value.Kind switch
                {
                    RegistryValueKind.String => "hex(1):" + Hex(Encoding.Unicode.GetBytes((string)value.RestoreValue() + "\0")),
                    RegistryValueKind.DWord => "dword:" + ((uint)((int)value.RestoreValue())).ToString("x8"),
                    RegistryValueKind.ExpandString => "hex(2):" + Hex(Encoding.Unicode.GetBytes((string)value.RestoreValue() + "\0")),
                    RegistryValueKind.MultiString => "hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Join('\0', (string[])value.RestoreValue()) + "\0\0")),
                    RegistryValueKind.QWord => "hex(b):" + Hex(value.Data),
                    RegistryValueKind.None => "hex(0):" + Hex(value.Data),
                    _ => "hex:" + Hex(value.Data)
                }).Append("\r\n");
            }
            output.Append("\r\n");
            foreach (var child in tree.Children) Tree(path + @"\" + child.Key, child.Value);
        }

        foreach (var key in Keys)
        {
            var registryViewPath = key.Path;
            // On 64-bit Windows the exported path targets the WOW6432Node 32-bit view. CLSID,
            // Interface and TypeLib keys move below SOFTWARE\Classes\WOW6432Node, and other
            // local-machine keys outside Classes move below SOFTWARE\WOW6432Node. ProgId keys and
            // current-user install keys keep their path, so SOFTWARE\Classes\CLSID\{id} becomes
            // SOFTWARE\Classes\WOW6432Node\CLSID\{id}.
            if (Environment.Is64BitOperatingSystem)
            {
                if (registryViewPath.StartsWith(@"SOFTWARE\Classes\CLSID\", StringComparison.OrdinalIgnoreCase) ||
                    registryViewPath.StartsWith(@"SOFTWARE\Classes\Interface\", StringComparison.OrdinalIgnoreCase) ||
                    registryViewPath.StartsWith(@"SOFTWARE\Classes\TypeLib\", StringComparison.OrdinalIgnoreCase))
                    registryViewPath = @"SOFTWARE\Classes\WOW6432Node\" + registryViewPath[@"SOFTWARE\Classes\".Length..];
                else if (key.Hive == RegistryHive.LocalMachine &&
                    !registryViewPath.StartsWith(@"SOFTWARE\Classes\", StringComparison.OrdinalIgnoreCase))
                    registryViewPath = @"SOFTWARE\WOW6432Node\" + registryViewPath[@"SOFTWARE\".Length..];
            }
            // Only the exported text uses the rewritten path; Restore hands key.Path to the store
            // unchanged.
            var full = (key.Hive == RegistryHive.LocalMachine ? @"HKEY_LOCAL_MACHINE\" : @"HKEY_CURRENT_USER\") + registryViewPath;
            // The leading minus makes the importer delete the key, so importing mirrors Restore:
            // the key is removed even when no tree follows.
            output.Append("[-").Append(full).Append("]\r\n\r\n");
            if (key.Tree is not null) Tree(full, key.Tree);
        }
        return output.ToString();
    }
    /// <returns>The newly created, never-reused backup directory.</returns>
    /// <exception cref="IOException">Filesystem error.</exception>
    /// <exception cref="InvalidDataException">Unsupported Windows Registry metadata.</exception>
    [SupportedOSPlatform("windows")]
    public string SaveBackup()
    {
        // NoLinks is called on the backup root, under the user's local application data folder,
        // before the root is created or used.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DordeLix", "RegistrationBackups");
        GameClientService.NoLinks(root);
        Directory.CreateDirectory(root);
        // The name is the UTC time as yyyyMMdd-HHmmss, a dash, and the first eight hex characters
        // of a new GUID.
        var directory = Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(directory); // Brand-new tree whose protected DACL must be final before write.
        var security = new System.Security.AccessControl.DirectorySecurity();
        // Blocks inheritance and discards the inherited rules, leaving the two allow rules added
        // next as the only entries.
        security.SetAccessRuleProtection(true, false);
        // Container and object inheritance carry both rules onto the files created inside, which
        // is why they are applied before either file is written.
        var inherited = System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new(System.Security.Principal.WindowsIdentity.GetCurrent().User!, System.Security.AccessControl.FileSystemRights.FullControl, inherited,
            System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl, inherited, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        new DirectoryInfo(directory).SetAccessControl(security);
        // CreateNew throws if the file exists rather than overwriting it. Flush(true) also flushes
        // the operating system's buffers to disk before the stream closes.
        using (FileStream json = new(Path.Combine(directory, "registration-before.json"), FileMode.CreateNew, FileAccess.Write))
        {
            JsonSerializer.Serialize(json, Keys, Core.Json.Options);
            json.Flush(true);
        }
        using (FileStream reg = new(Path.Combine(directory, "restore-registration-before.reg"), FileMode.CreateNew, FileAccess.Write))
        {
            // Prepends the UTF-16LE byte-order mark FF FE so that the version 5.00 .reg text is
            // read as Unicode.
            var data = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(ExportReg())).ToArray();
            reg.Write(data);
            reg.Flush(true);
        }
        return directory;
    }
}
