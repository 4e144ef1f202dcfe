using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace GarveRa.WPF.Models;

/// <summary>
/// ObservableCollection that can swap its whole content with a single Reset notification, so a
/// bound grid redraws once instead of once per item.
/// </summary>
public class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>Replaces every item with <paramref name="items"/> and raises one Reset.</summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        CheckReentrancy();
        var copy = items.ToList();
        Items.Clear();
        foreach (var item in copy)
        {
            Items.Add(item);
        }

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
