/*
 * Lays the page out into given bounds and raises inResize for exactly that call, so subclasses can
 * skip size-change work it triggers.
 */
using Xamarin.Forms;

namespace CareTour.Pages
{
	public class ResizablePage : AwaitablePage
	{
		#region fields
		protected bool inResize;
		#endregion


		#region construction
		public ResizablePage() : base()
		{
		}
		#endregion


		#region methods
		public virtual void Resize(Rectangle bounds)
		{
			try
			{
				inResize = true;
				Layout(bounds);
			}
			finally
			{
				inResize = false;
			}
		}
		#endregion
	}
}
