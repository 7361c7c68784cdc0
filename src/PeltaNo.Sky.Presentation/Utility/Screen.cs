/*
 * Builds presentation entries for the attached monitors and creates a see-through window over an
 * entry's area. AllScreens turns each Windows Forms screen into an entry through
 * PresentationEntryFromScreen, which copies the pixel bounds and uses NormalizeDisplayName for a
 * localized desktop name. CreateTransparentDesktopWindow turns an entry's pixel bounds into WPF
 * units with the given DPI matrix.
 */
namespace PeltaNo.Sky.Presentation.Utility
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Media;
    using PeltaNo.Sky.Domain.Entities;
    using PeltaNo.Sky.Presentation.Localization;

    public static class Screen
    {
        public static IList<PresentationEntry> AllScreens
        {
            get
            {
                IList<PresentationEntry> screens = new List<PresentationEntry>();

                // A new list is built on every read, so each call sees the current monitor layout,
                // in the order Windows Forms reports the screens.
                System.Windows.Forms.Screen.AllScreens.ToList().ForEach(s => screens.Add(
                    PresentationEntryFromScreen(s)));

                return screens;
            }
        }

        private static PresentationEntry PresentationEntryFromScreen(System.Windows.Forms.Screen screen)
        {
            // taking out the '.' from the scereen names otherwise it messes up the status bar message
            string displayName = NormalizeDisplayName(screen.DeviceName);

            return new PresentationEntry(null, displayName)
                {
                    Height = screen.Bounds.Height,
                    Width  = screen.Bounds.Width,
                    Left   = screen.Bounds.Left,
                    Right  = screen.Bounds.Right,
                    Top    = screen.Bounds.Top,
                    Bottom = screen.Bounds.Bottom,
                    IsDesktopWindow = true,
                };
        }

        private static string NormalizeDisplayName(string displayName)
        {
            string desktopnumStr = string.Empty;

            // The suffix is everything from the first digit onward, e.g. "ABC12" gives index 3 and
            // suffix "12".
            int index = displayName.IndexOfAny("0123456789".ToCharArray());
            
            // A name with no digit (index -1) or one starting with a digit (index 0) keeps the
            // empty suffix.
            if (index > 0)
            {
                desktopnumStr = displayName.Substring(index); 
            }

            return TextResolver.Get("DesktopWithOrdinal", desktopnumStr);
        }

        /// <summary>
        /// Creates a clickable transparent window that is used to enable re-framing of the content.
        /// It adjusts itself in size that matches the selectable content so the user can re-click the content to re-frame
        /// </summary>
        public static Window CreateTransparentDesktopWindow(PresentationEntry entry, Matrix screenDPI)
        {
            // Pixel bounds are divided by the matrix scale factors, e.g. Left 0, Right 2880 and
            // M11 1.5 give Width 1920. Tag keeps the unscaled pixel size.
            return new Window()
            {
                Left = entry.Left / screenDPI.M11,
                Top = entry.Top / screenDPI.M22,
                Width = (entry.Right / screenDPI.M11) - (entry.Left / screenDPI.M11),
                Height = (entry.Bottom / screenDPI.M22) - (entry.Top / screenDPI.M22),
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true,
                Tag = new System.Windows.Size(entry.Width, entry.Height),
                Title = entry.Name,
                Visibility = Visibility.Visible
            };
        }
    }
}
