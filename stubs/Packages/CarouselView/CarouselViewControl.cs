// Stand-in for the package CarouselView.FormsPlugin, which no registry here serves: shows the view
// of ItemsSource at Position; a swipe moves Position by one.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
    public class PositionSelectedEventArgs : EventArgs
    {
        public int NewValue { get; set; }
    }

    public class CarouselViewControl : ContentView
    {
        IEnumerable itemsSource;
        int position;

        public event EventHandler<PositionSelectedEventArgs> PositionSelected;

        public bool IsSwipeEnabled { get; set; } = true;

        public bool ShowIndicators { get; set; }

        public IEnumerable ItemsSource
        {
            get => itemsSource;
            set
            {
                if (itemsSource is INotifyCollectionChanged oldSource)
                    oldSource.CollectionChanged -= Source_CollectionChanged;
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged newSource)
                    newSource.CollectionChanged += Source_CollectionChanged;
                ShowPosition();
            }
        }

        public int Position
        {
            get => position;
            set
            {
                position = value;
                ShowPosition();
                PositionSelected?.Invoke(this, new PositionSelectedEventArgs { NewValue = value });
            }
        }

        public int Count => itemsSource?.Cast<object>().Count() ?? 0;

        /// <summary>
        /// A swipe to the left shows the next view, to the right the previous one; refused while
        /// IsSwipeEnabled is false or at either end.
        /// </summary>
        public bool Swipe(bool left)
        {
            int next = position + (left ? 1 : -1);
            if (!IsSwipeEnabled || next < 0 || next >= Count)
                return false;
            Position = next;
            return true;
        }

        void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ShowPosition();
        }

        void ShowPosition()
        {
            var views = itemsSource?.OfType<View>().ToList();
            Content = views != null && position >= 0 && position < views.Count ? views[position] : null;
        }
    }
}
