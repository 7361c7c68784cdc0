/*
 * Holds fixed header text for a list box, plus an IsSelected flag that raises no change notice.
 */
using GalaSoft.MvvmLight;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    public class ListboxHeaderViewModel : ViewModelBase
    {
        private readonly string text;

        public ListboxHeaderViewModel(string text)
        {
            this.text = text;
        }

        public string Text
        {
            get { return text; }
        }

        public bool IsSelected { get; set; }
    }
}
