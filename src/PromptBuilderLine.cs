/*
 * Holds one editable prompt line (start, end, text and position strings) and raises
 * PropertyChanged when a value actually changes, so bound views refresh. Every setter routes
 * through SetField, which compares before assigning.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalvaVan;

public sealed class PromptBuilderLine : INotifyPropertyChanged
{
    private string _start = "";
    private string _end = "";
    private string _text = "";
    private string _position = "center middle";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Start
    {
        get => _start;
        set => SetField(ref _start, value);
    }

    public string End
    {
        get => _end;
        set => SetField(ref _end, value);
    }

    public string Text
    {
        get => _text;
        set => SetField(ref _text, value);
    }

    public string Position
    {
        get => _position;
        // Null, empty or whitespace input is replaced with "center middle", so Position is never
        // blank.
        set => SetField(ref _position, string.IsNullOrWhiteSpace(value) ? "center middle" : value);
    }

    private void SetField(ref string field, string value, [CallerMemberName] string? propertyName = null)
    {
        // An equal string returns early, so no event fires and two-way bindings don't loop.
        if (field == value)
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
