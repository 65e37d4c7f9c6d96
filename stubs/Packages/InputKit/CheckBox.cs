// Stand-in for the package Xamarin.Forms.InputKit (Plugin.InputKit), which no registry here
// serves: the CheckBox the care forms use, a layout with a tap gesture.
using System;
using Xamarin.Forms;

namespace Plugin.InputKit.Shared.Controls
{
    public class CheckBox : StackLayout
    {
        public enum CheckType
        {
            Box,
            Check,
            Cross,
        }

        readonly Label boxLabel = new Label();
        readonly Label textLabel = new Label();
        bool isChecked;

        public event EventHandler CheckChanged;

        public CheckType Type { get; set; }

        public string Text { get => textLabel.Text; set => textLabel.Text = value; }

        /// <summary>
        /// IsChecked is a plain property in this stub, so XAML bindings cannot target it; InputKit
        /// backs it with a bindable property.
        /// </summary>
        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                ShowBox();
                CheckChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public CheckBox()
        {
            Orientation = StackOrientation.Horizontal;
            Children.Add(boxLabel);
            Children.Add(textLabel);
            ShowBox();

            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) =>
            {
                if (IsEnabled)
                    IsChecked = !IsChecked;
            };
            GestureRecognizers.Add(tap);
        }

        void ShowBox()
        {
            boxLabel.Text = !isChecked ? "[ ]" : Type == CheckType.Cross ? "[x]" : "[✓]";
        }
    }
}
