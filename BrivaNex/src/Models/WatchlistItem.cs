/*
 * Holds named watchlists of symbols. Items is an ObservableCollection, so WPF bindings see
 * additions and removals.
 */
using System;
using System.Collections.ObjectModel;

namespace BrivaNex.Models
{
    public class WatchlistCollection
    {
        public string Name { get; set; }
        public string FilePath { get; set; }
        public DateTime LastUpdated { get; set; }
        public ObservableCollection<WatchlistItem> Items { get; set; }

        public WatchlistCollection(string name)
        {
            Name = name;
            Items = new ObservableCollection<WatchlistItem>();
            // The timestamp uses local time at construction and is not updated by this class.
            LastUpdated = DateTime.Now;
        }
    }

    public class WatchlistItem
    {
        public string Symbol { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Name is optional, so a symbol alone is enough to create an item.
        /// </summary>
        public WatchlistItem(string symbol, string name = "")
        {
            Symbol = symbol;
            Name = name;
        }
    }
}
