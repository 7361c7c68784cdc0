using System.Windows.Controls;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Meeting form (DataContext MeetingDetailsViewModel) for a new meeting or an edit.
	/// </summary>
	public partial class MeetingDetailsView : UserControl
	{
		public MeetingDetailsView()
		{
			InitializeComponent();
		}
	}
}
