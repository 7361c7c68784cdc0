using System.Windows;

namespace PeltaNo.Sky.Presentation.Controls
{
	/// <summary>
	/// Window that its owner closes through RequestClose; a second request while closing is ignored.
	/// </summary>
	public class WindowEx : Window
	{
		protected bool CloseRequested { get; private set; }

		public void RequestClose()
		{
			if (CloseRequested)
			{
				return;
			}
			CloseRequested = true;
			Close();
		}
	}
}
