using Xamarin.Forms;

using CareTour.Pages;

namespace CareTour
{
	/// <summary>
	/// The application the platform head creates: a navigation stack on the start page, onto
	/// which every page's ShowAsync pushes.
	/// </summary>
	public class App : Application
	{
		public App()
		{
			MainPage = new NavigationPage(new StartPage());
		}
	}
}
