using System.Windows.Controls;

namespace PeltaNo.Sky.Presentation.Controls
{
	/// <summary>
	/// Incoming call overlay; it binds the answer and decline commands of the shell's view model.
	/// </summary>
	public partial class IncomingCall : UserControl
	{
		public IncomingCall()
		{
			InitializeComponent();
		}

		public void FocusAnswerButton()
		{
			answerButton.Focus();
		}
	}
}
