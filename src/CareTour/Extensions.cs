/*
 * Extension helpers for Xamarin.Forms. They walk up the element tree to find an ancestor of a
 * given type, place a view in a Grid cell after checking row, column and span, attach tap handlers
 * to any view, and turn Android fast scrolling on or off for a ListView.
 */
using System;

using Xamarin.Forms;

namespace CareTour
{
	public static class Extensions
	{
		public static T GetParent<T>(this Element control) where T : Element
		{
			// The search starts at control itself, so a control that already is T is returned.
			// Reaching the root without a match yields null.
			while (control != null)
			{
				if (control is T)
					return control as T;

				control = control.Parent;
			}

			return null;
		}

		public static void AddChild(this Grid grid, View view, Int32 row, Int32 column, Int32 rowspan = 1, Int32 columnspan = 1)
		{
			if (view == null) throw new ArgumentNullException("view");
			if (row < 0) throw new ArgumentOutOfRangeException("row");
			if (column < 0) throw new ArgumentOutOfRangeException("column");
			if (rowspan <= 0) throw new ArgumentOutOfRangeException("rowspan");
			if (columnspan <= 0) throw new ArgumentOutOfRangeException("columnspan");

			// The attached row and column properties are set before the view is added, so it
			// enters the grid already placed.
			Grid.SetRow(view, row);
			Grid.SetRowSpan(view, rowspan);
			Grid.SetColumn(view, column);
			Grid.SetColumnSpan(view, columnspan);

			grid.Children.Add(view);
		}

        public static void Clicked(this View view, EventHandler eventHandler)
        {
            if (eventHandler == null)
                return;

            if (view == null)
                return;

            // Each call adds a new recognizer. Calling this twice on one view makes a tap run both
            // handlers.
            var tapGestureRecognizer = new TapGestureRecognizer();

            tapGestureRecognizer.Tapped += eventHandler;

            view.GestureRecognizers.Add(tapGestureRecognizer);
        }

        public static void EnableFastScroll(this ListView listView, bool enabled)
        {
            // Any exception from the platform-specific call is ignored, and scrolling stays as it
            // was.
            try
            {
                Xamarin.Forms.PlatformConfiguration.AndroidSpecific.ListView.SetIsFastScrollEnabled(listView, enabled);
            }
            catch (Exception)
            {
            }
        }
}
}
