using System.Windows;
using System.Windows.Controls;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Filtered contacts and meetings (DataContext AddToFavoritesViewModel); a click on one runs AddCommand.
	/// </summary>
	public partial class AddToFavoritesView : UserControl
	{
		public AddToFavoritesView()
		{
			InitializeComponent();
			Loaded += delegate { filterText.Focus(); };
		}
	}
}
