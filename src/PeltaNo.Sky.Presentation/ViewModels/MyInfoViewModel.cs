using System;
using GalaSoft.MvvmLight;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    /// <summary>
    /// View model of the My Info dialog: the signed-in user's name and the numbers to reach them.
    /// </summary>
    public class MyInfoViewModel : ViewModelBase
    {
        private readonly UserProperties userProperties;

        public MyInfoViewModel(UserProperties userProperties)
        {
            if (userProperties == null)
            {
                throw new ArgumentNullException("userProperties");
            }
            this.userProperties = userProperties;
        }

        public UserProperties UserProperties
        {
            get { return userProperties; }
        }

        public string Name
        {
            get { return userProperties.Name; }
        }

        /// <summary>
        /// The video address.
        /// </summary>
        public string SipId
        {
            get { return userProperties.SipId; }
        }

        public string Extension
        {
            get { return userProperties.Extension; }
        }

        /// <summary>
        /// The phone number that, with the extension, dials in by voice.
        /// </summary>
        public string PrimaryNumber
        {
            get { return userProperties.PrimaryNumber; }
        }
    }
}
