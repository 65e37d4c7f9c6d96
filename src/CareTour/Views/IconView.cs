/*
 * Declares a view with a foreground colour and a source string, each stored through its static
 * BindableProperty so that bindings and styles can set it; the class does no drawing of its own.
 */
using Xamarin.Forms;

namespace CareTour.Views
{
    public class IconView : View
    {
        public Color ForegroundColor
        {
            get { return (Color)GetValue(ForegroundColorProperty); }
            set { SetValue(ForegroundColorProperty, value); }
        }
        /// <summary>
        /// The default is default(Color), and Source starts as null.
        /// </summary>
        public static readonly BindableProperty ForegroundColorProperty =
            BindableProperty.Create("ForegroundColor", typeof(Color), typeof(IconView), default(Color));

        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create("Source", typeof(string), typeof(IconView), null);
    }
}
