/*
 * Holds shared colors and font sizes for the app's views as static read-only values, computed once
 * when the class is first used.
 */
using Plugin.InputKit;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CareTour
{
	public static class Theme
	{
		/// <summary>
		/// DarkViolet on iOS, the platform accent color elsewhere.
		/// </summary>
		public static readonly Color Hint = Device.RuntimePlatform == "iOS" ? Color.DarkViolet : Color.Accent;
		public static readonly Color Telephone = Color.Blue;


		public static readonly Color NotizenIndicator = Color.LightGoldenrodYellow;

		public static readonly Color ActiveMic = Color.Red;
		public static readonly Color InactiveMic = Color.Black;

		public static readonly Color Formular = Color.White;
		public static readonly Color FormularAlternating = Color.WhiteSmoke;

		/// <summary>
		/// Sizes come from the platform's named sizes for each control type.
		/// </summary>
		public static readonly double LabelFontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
		public static readonly double LabelFontSizeLarge = Device.GetNamedSize(NamedSize.Large, typeof(Label));

		public static readonly double ButtonFontSizeLarge = Device.GetNamedSize(NamedSize.Large, typeof(Button));

		public static readonly double EntryFontSizeLarge = Device.GetNamedSize(NamedSize.Large, typeof(Entry));
	}
}
