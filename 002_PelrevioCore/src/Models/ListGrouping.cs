/*
 * Groups items under a key, with a fixed background color, for grouped list display.
 */
using Microsoft.Maui.Graphics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Pelrevio.Core.Models;

public class ListGrouping<K, T> : ObservableCollection<T>
{
    public K Key { get; private set; }
    public Color BackgroundColor { get; private set; }
    public bool IsEmpty => !base.Items.Any();
    public ListGrouping(K key, IEnumerable<T> groupItems, Color backgroundColor)
    {
        Key = key; 
        BackgroundColor = backgroundColor;
        foreach (T item in groupItems)
        {
            // Adding through base.Items bypasses the collection's change events, so construction
            // fills the group without raising CollectionChanged.
            base.Items.Add(item);
        }    
    }
}
