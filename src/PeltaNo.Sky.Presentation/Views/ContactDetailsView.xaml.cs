using System.Windows.Controls;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Contact form (DataContext ContactDetailsViewModel) for a new contact or an edit.
	/// </summary>
	public partial class ContactDetailsView : UserControl
	{
		public ContactDetailsView()
		{
			InitializeComponent();
		}
	}
}
