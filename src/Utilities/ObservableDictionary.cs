using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace StokesUI.Utilities
{
    /// <summary>
    /// Key/value pairs kept in the order they are added; as an ObservableCollection it tells bound
    /// views of every change.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : ObservableCollection<KeyValuePair<TKey, TValue>>
    {
    }
}
