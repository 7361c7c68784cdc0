using System.Windows;
using System.Windows.Controls;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Filtered contacts and meetings (DataContext ChatSelectContactViewModel); a click on one runs SelectCommand.
	/// </summary>
	public partial class ChatSelectContactView : UserControl
	{
		public ChatSelectContactView()
		{
			InitializeComponent();
			Loaded += delegate { filterText.Focus(); };
		}
	}
}
