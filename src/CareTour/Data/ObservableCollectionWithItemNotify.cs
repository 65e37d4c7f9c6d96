/*
 * Extends ObservableCollection so that a change to any property of any member is reported as a
 * collection Reset, letting bound lists refresh when an item's content changes. It keeps one
 * PropertyChanged subscription per membership: items_CollectionChanged follows adds, removes and
 * replaces, the seeding constructor covers the initial items, and ClearItems covers Clear.
 */
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CareTour.Data
{
    public class ObservableCollectionWithItemNotify<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public ObservableCollectionWithItemNotify()
        {
            this.CollectionChanged += this.items_CollectionChanged;
        }

        public ObservableCollectionWithItemNotify(IEnumerable<T> collection) : base(collection)
        {
            // The base constructor copies these items before the handler below is attached, so
            // they must be subscribed here.
            foreach (T item in collection)
                item.PropertyChanged += this.item_PropertyChanged;

            this.CollectionChanged += this.items_CollectionChanged;
        }

        /// <summary>
        /// A Replace carries both lists, so the old item is released and the new one hooked. An
        /// item added twice is subscribed twice and raises two Resets per change.
        /// </summary>
        void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e != null)
            {
                if (e.OldItems != null)
                {
                    foreach (T item in e.OldItems)
                        item.PropertyChanged -= this.item_PropertyChanged;
                }

                if (e.NewItems != null)
                {
                    foreach (T item in e.NewItems)
                        item.PropertyChanged += this.item_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Clear raises a Reset without OldItems, so the items are unsubscribed here first.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (T item in this)
                item.PropertyChanged -= this.item_PropertyChanged;

            base.ClearItems();
        }

        void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This Reset also passes through items_CollectionChanged, but it carries no item
            // lists, so subscriptions stay as they are.
            NotifyCollectionChangedEventArgs args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            this.OnCollectionChanged(args);
        }
    }
}
