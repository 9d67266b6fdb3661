using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DeskNote.Models;

/// <summary>
/// One todo. It raises PropertyChanged because the todo template binds Text and IsCompleted
/// two-way and dims a completed item through a DataTrigger.
/// </summary>
public class TodoItem : INotifyPropertyChanged
{
    private string _text = string.Empty;
    private bool _isCompleted;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Text
    {
        get => _text;
        set => SetField(ref _text, value);
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        set => SetField(ref _isCompleted, value);
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
