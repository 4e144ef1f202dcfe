using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace GarveRa.WPF.Models;

/// <summary>
/// Represents a navigation item in the navigation menu.
/// </summary>
public class NavigationItem : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields start non-null or default so bindings never read an unset title or icon.
    /// </summary>
    private string _title = string.Empty;
    private string _icon = string.Empty;
    private ICommand? _command;
    private object? _commandParameter;
    private bool _isSelected;

    /// <summary>
    /// Gets or sets the display title of the navigation item.
    /// </summary>
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>
    /// Gets or sets the icon identifier for the navigation item.
    /// </summary>
    public string Icon
    {
        get => _icon;
        set => SetProperty(ref _icon, value);
    }

    /// <summary>
    /// Gets or sets the command to execute when the item is selected.
    /// </summary>
    public ICommand? Command
    {
        get => _command;
        set => SetProperty(ref _command, value);
    }

    /// <summary>
    /// Gets or sets the parameter to pass to the command when executed.
    /// </summary>
    public object? CommandParameter
    {
        get => _commandParameter;
        set => SetProperty(ref _commandParameter, value);
    }

    /// <summary>
    /// Gets or sets whether the navigation item is currently selected.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the PropertyChanged event.
    /// </summary>
    /// <param name="propertyName">Name of the property that changed.</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // With no subscribers the null-conditional call does nothing; propertyName comes from the
        // calling member through CallerMemberName.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Sets the value of a field and raises PropertyChanged if the value has changed.
    /// </summary>
    /// <typeparam name="T">Type of the property.</typeparam>
    /// <param name="field">Reference to the backing field.</param>
    /// <param name="value">New value for the property.</param>
    /// <param name="propertyName">Name of the property.</param>
    /// <returns>True if the value was changed, false otherwise.</returns>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return early with no event, so setting the same value twice raises
        // PropertyChanged only once.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        // The field is assigned before the event fires, so handlers reading the property see the
        // new value.
        OnPropertyChanged(propertyName);
        return true;
    }
}
