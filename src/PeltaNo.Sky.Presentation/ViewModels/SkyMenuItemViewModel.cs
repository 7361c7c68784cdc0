/*
 * Holds the display state of one menu entry for a WPF view that binds to it through MvvmLight
 * change notifications. The entry keeps a fixed name and two images and exposes whichever image
 * matches its selection state. A badge count drives a derived visibility flag. Setters raise
 * change events so bindings refresh, including for derived properties that have no setter of their
 * own. New entries start visible and unselected, with no badge.
 */
namespace PeltaNo.Sky.Presentation.ViewModels
{
    using System.Windows.Media;
    using GalaSoft.MvvmLight;
    using PeltaNo.Sky.Presentation.Utility;

    public class SkyMenuItemViewModel : ViewModelBase
    {
        private readonly string name;
        private bool isVisible;
        private readonly ImageSource imageSource;
        private readonly ImageSource selectedImageSource;
        private bool isSelected;
        private int badgeCount;
        private double badgeOffset = -4;

        public SkyMenuItemViewModel(SkyMenuType type, string name, ImageSource imageSource, ImageSource selectedImageSource)
        {
            Type = type;
            this.name = name;
            this.imageSource = imageSource;
            this.selectedImageSource = selectedImageSource;

            isVisible = true;
        }

        public SkyMenuType Type { get; set; }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public ImageSource Image
        {
            get
            {
                // Derived rather than stored, so it only refreshes when the IsSelected setter
                // raises a change for it; for example, setting IsSelected to true switches
                // bindings to selectedImageSource.
                return isSelected ? selectedImageSource : imageSource;
            }
        }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }

            set
            {
                // Unlike the other setters, this one has no equality guard, so both notifications
                // fire even when the value is unchanged.
                isSelected = value;
                RaisePropertyChanged(() => Image);
                RaisePropertyChanged(() => IsSelected);
            }
        }

        public override string ToString()
        {
            return name;
        }

        public bool IsBadgeVisible
        {
            get
            {
                // Zero or negative counts hide the badge; for example, a count of 3 shows it and 0
                // hides it.
                return badgeCount > 0;
            }
        }

        public int BadgeCount
        {
            get
            {
                return badgeCount;
            }

            set
            {
                // Returning early keeps bindings from being notified when nothing changed.
                if (badgeCount == value)
                {
                    return;
                }

                badgeCount = value;
                RaisePropertyChanged(() => BadgeCount);
                // Raised here because IsBadgeVisible is computed from badgeCount and has no setter
                // of its own.
                RaisePropertyChanged(() => IsBadgeVisible);
            }
        }

        public double BadgeOffset
        {
            get
            {
                return badgeOffset;
            }

            set
            {
                if (badgeOffset == value)
                {
                    return;
                }

                badgeOffset = value;
                RaisePropertyChanged(() => BadgeOffset);
            }
        }

        public bool IsVisible
        {
            get
            {
                return isVisible;
            }

            set
            {
                if (isVisible == value)
                {
                    return;
                }

                isVisible = value;
                RaisePropertyChanged(() => IsVisible);
            }
        }
    }
}
