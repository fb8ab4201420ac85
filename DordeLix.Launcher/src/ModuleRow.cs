/*
 * Presents one module as a bindable row with a kind label, a required badge and an on/off state.
 * Setting Enabled from the UI notifies and then calls the owner's callback with the new state.
 * SetEnabled updates and notifies without calling back, so the owner can push state without
 * re-entering its own handler.
 */
#nullable enable
using System;
using System.ComponentModel;
using DordeLix.Core;

namespace DordeLix.Launcher;

public sealed class ModuleRow : INotifyPropertyChanged
{
    private readonly Action<ModuleRow, bool> changed;
    private readonly bool canToggle;
    private bool enabled;
    public ModuleRow(ModuleInfo module, bool enabled, Action<ModuleRow, bool> changed, bool canToggle = true)
    {
        this.changed = changed;
        this.canToggle = canToggle;
        Module = module;
        this.enabled = enabled;
    }

    public ModuleInfo Module { get; }
    public string Name => Module.Name;
    public string Description => Module.Description;
    public bool HasSettings => ModuleSettings.Info(Module.Id) is not null;
    public string SettingsHint => ModuleSettings.Hint(Module.Id);
    public string Version => Module.Version;
    public string Badge => Module.Required ? "REQUIRED" : "";
    public string KindLabel => Module.Kind switch
    {
        "addon" => "ADDON",
        "polplugin" => "EARLY PLUGIN",
        _ => "PLUGIN"
    };
    /// <summary>
    /// Required modules can never be toggled, whatever canToggle was passed.
    /// </summary>
    public bool CanToggle => !Module.Required && canToggle;
    public bool Enabled
    {
        get => enabled;
        set
        {
            // Skipping unchanged values stops a re-bind of the same state from firing the
            // callback.
            if (enabled == value)
                return;
            enabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
            changed(this, value);
        }
    }
    public void SetEnabled(bool state)
    {
        enabled = state;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
