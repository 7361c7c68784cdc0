/*
 * Carries no state, commands or logic of its own; everything comes from ViewModelBase.
 */
using GalaSoft.MvvmLight;

namespace PeltaNo.Sky.Presentation.ViewModels
{    
    public class ConfirmClearRecentsViewModel : ViewModelBase
    {      
        /// <summary>
        /// Constructor
        /// </summary>
        public ConfirmClearRecentsViewModel()
        {           
        }
    }
}
