using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    /// <summary>
    /// View model for the dial-number modal; it raises RequestClose after either dial command runs
    /// and on cancel, so the view can close itself.
    /// </summary>
    public class DialNumberViewModel : ViewModelBase, IRequestClose
    {
        private readonly ICallManager callManager;
        private readonly ILogin login;

        private string numberToDial;
        /// <summary>
        /// Initialised with an empty delegate so RequestClose can be raised without a null check
        /// when no view has subscribed.
        /// </summary>
        public event EventHandler RequestClose = delegate { };

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="callManager">Interface object for the Domain Layer call manager</param>
        /// <param name="login">Interface object for the Domain Layer Login</param>
        /// <exception cref="System.ArgumentNullException">Thrown if callManager or login is null</exception>
        public DialNumberViewModel(ICallManager callManager, ILogin login)
        {
            if (callManager == null)
            {
                throw new ArgumentNullException("callManager");
            }
            if (login == null)
            {
                throw new ArgumentNullException("login");
            }
            this.callManager = callManager;
            this.login = login;

            InitCommands();
        }

        /// <summary>
        /// RelayCommand to initiate a video call
        /// </summary>
        public RelayCommand DialVideoCommand { get; private set; }

        /// <summary>
        /// RelayCommand to initiate a voice call
        /// </summary>
        public RelayCommand DialVoiceCommand { get; private set; }

        /// <summary>
        /// RelayCommand to perform the cancel action
        /// </summary>
        public RelayCommand CancelCommand { get; private set; }

        /// <summary>
        /// Must run after the fields are set, because the can-execute predicates read NumberToDial
        /// and the commands are used by the NumberToDial setter.
        /// </summary>
        private void InitCommands()
        {
            DialVideoCommand = new RelayCommand(DialVideo, CanDialVideo);
            DialVoiceCommand = new RelayCommand(DialVoice, CanDialVoice);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Request that the DailNumber modal  be dialed for a video
        /// </summary>
        private void DialVideo()
        {
            // Video dialing passes the raw field, untrimmed, to the call manager.
            callManager.ManualDial(numberToDial);
            RequestClose(this, EventArgs.Empty);
        }

        /// <summary>
        /// Whether or not a video call can be made to the selected number
        /// </summary>
        /// <returns>true if the number from the DailNumber modal can be video dialed</returns>
        private bool CanDialVideo()
        {
            // A number starting with "+" after leading whitespace is voice-only; for example "
            // +15551234" disables video but still enables voice.
            return !string.IsNullOrWhiteSpace(NumberToDial) && !NumberToDial.TrimStart().StartsWith("+");
        }

        /// <summary>
        /// Request that the DailNumber modal  be dialed for a voice call
        /// </summary>
        private void DialVoice()
        {
            // PSTN calls are placed with an empty name and the number as typed.
            callManager.MakeCall(CallType.Voice, string.Empty, NumberToDial);
            RequestClose(this, EventArgs.Empty);
        }

        /// <summary>
        /// Whether or not a voice call can be made to the selected number
        /// </summary>
        /// <returns>true if the number from the DailNumber modal can be voice dialed</returns>
        private bool CanDialVoice()
        {
            // Voice dialing only requires some non-whitespace text, so any input that enables
            // video also enables voice.
            return !string.IsNullOrWhiteSpace(NumberToDial);
        }

        /// <summary>
        /// Close the DialNumber modal
        /// </summary>
        private void Cancel()
        {
            RequestClose(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets and gets number to dial property
        /// Revaluates the ability of the locations to be dialed 
        /// </summary>
        public string NumberToDial
        {
            get
            {
                return numberToDial;
            }
            set
            {
                // Notifications fire only on an actual change, so rebinding the same text does not
                // re-evaluate the commands.
                if (numberToDial != value)
                {
                    numberToDial = value;
                    // VideoButtonIsDefault is derived from CanDialVideo, so it must be
                    // re-announced whenever the number changes.
                    RaisePropertyChanged(() => VideoButtonIsDefault);
                    DialVideoCommand.RaiseCanExecuteChanged();
                    DialVoiceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Sets and gets can dial pstn property
        /// </summary>
        public bool CanDialPstn { get; private set; }

        /// <summary>
        /// Returns the value of the video button being set to default
        /// </summary>
        public bool VideoButtonIsDefault
        {
            // Makes the video button the default only when video dialing is allowed; otherwise
            // Enter does not start a video call.
            get { return CanDialVideo(); }
        }
    }
}
