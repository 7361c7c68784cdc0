using System.Windows.Controls;

namespace PeltaNo.Sky.Presentation.Controls
{
	/// <summary>
	/// Outgoing call overlay; its cancel button binds the shell's view model.
	/// </summary>
	public partial class OutgoingCall : UserControl
	{
		public OutgoingCall()
		{
			InitializeComponent();
		}
	}
}
