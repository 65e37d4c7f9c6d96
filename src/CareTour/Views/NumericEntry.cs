/*
 * Entry whose constructor selects the numeric keyboard; the class does not filter the text itself.
 */
using Xamarin.Forms;

namespace CareTour.Views
{
    public class NumericEntry : Entry
    {
        public NumericEntry()
        {
            Keyboard = Keyboard.Numeric;
        }
    }
}
