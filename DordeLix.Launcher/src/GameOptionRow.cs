/*
 * Holds one game option with its chosen integer value for binding; label, help and choices read
 * through to the option.
 */
#nullable enable
using System.ComponentModel;
using DordeLix.Core;

namespace DordeLix.Launcher;

public sealed class GameOptionRow(GameOption option, int value) : INotifyPropertyChanged
{
    private int selected = value;

    public GameOption Option { get; } = option;
    public string Label => Option.Label;
    public string Help => Option.Help;
    public GameOptionChoice[] Choices => Option.Choices;
    public int Value
    {
        get => selected;
        set
        {
            // There is no equality check, so assigning the same value again still raises
            // PropertyChanged.
            selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
