namespace PeltaNo.Sky.Presentation.ViewModels
{
  using GalaSoft.MvvmLight;
  using PeltaNo.Sky.Domain.Entities;
  using PeltaNo.Sky.Presentation.Utility;
  using NLog;
  using System;
  using System.Drawing;
  using System.Runtime.InteropServices;
  using System.Windows.Interop;
  using System.Windows.Media;
  using System.Windows.Media.Imaging;

  /// <summary>Presentation entry view model.</summary>
  public class PresentationEntryViewModel : ViewModelBase
  {
    /// <summary>The logger.</summary>
    private static readonly Logger logger = LogManager.GetLogger(typeof(PresentationEntryViewModel).Name);

    /// <summary>The presentation entry.</summary>
    private readonly PresentationEntry presentationEntry;

    /// <summary>The application icon.</summary>
    private Icon applicationIcon;

    /// <summary>The icon.</summary>
    private ImageSource imageSource;

    /// <summary>Tooltip text.</summary>
    private readonly string tooltipText;

    /// <summary>Initializes a new instance of the <see cref="PresentationEntryViewModel"/> class.</summary>
    /// <param name="presentationEntry">The presentation entry.</param>
    /// <exception cref="ArgumentNullException"><paramref name="presentationEntry"/> is <see langword="null"/>.</exception>
    public PresentationEntryViewModel(PresentationEntry presentationEntry)
    {
      if (presentationEntry == null)
      {
        throw new ArgumentNullException("presentationEntry");
      }

      this.presentationEntry = presentationEntry;

      // Desktop windows use a fixed image and show their size in the tooltip, for example "Notepad
      // (800x600)"; other entries start with no image until SetApplicationIcon is called.
      if (presentationEntry.IsDesktopWindow)
      {
        this.imageSource = Images.Windows16x16;
        // Formatted with the current culture because no format provider is given.
        this.tooltipText = string.Format("{0} ({1}x{2})", presentationEntry.Name, presentationEntry.Width, presentationEntry.Height);
      }
      else
      {
        this.tooltipText = presentationEntry.Name;
      }
    }

    /// <summary>Clean up.</summary>
    public override void Cleanup()
    {
      base.Cleanup();

      // It appears to be necessary to destroy our application Icon otherwise we don't seem to be able
      // to remove it all from the Message Queue and the app hangs on exit.         
      if (this.applicationIcon != null)
      {
        // The handle is destroyed explicitly because the Icon object is not disposed here.
        DestroyIcon(this.applicationIcon.Handle);
        this.applicationIcon = null;
      }
    }

    /// <summary>The destroy icon function from the user32.dll library.</summary>
    /// <param name="handle">The pointer to handle.</param>
    /// <returns><see langword="true"/> if success, <see langword="false"/> otherwise.</returns>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>Gets the identifier of the presentation entry.</summary>
    /// <value>The presentation entry id.</value>
    public string PresentationEntryId
    {
      get
      {
        return this.presentationEntry.PresentationEntryId;
      }
    }

    /// <summary>Gets the name of the application.</summary>
    /// <value>The name of the application.</value>
    public string AppName
    {
      get
      {
        return this.presentationEntry.Name;
      }
    }

    /// <summary>Gets the tooltip text.</summary>
    /// <value>The tooltip text.</value>
    public string TooltipText
    {
      get
      {
        return this.tooltipText;
      }
    }

    /// <summary>Gets a value indicating whether this instance is a desktop window.</summary>
    /// <value><see langword="true"/> if this instance is desktop window; otherwise, <see langword="false"/>.</value>
    public bool IsDesktopWindow
    {
      get
      {
        return this.presentationEntry.IsDesktopWindow;
      }
    }

    /// <summary>Sets the application icon.</summary>
    /// <param name="icon">Icon.</param>
    public void SetApplicationIcon(Icon icon)
    {
      // Destroys the previous handle before replacing it; the instance takes ownership of any icon
      // passed in and destroys its handle later.
      if (this.applicationIcon != null)
      {
        DestroyIcon(this.applicationIcon.Handle);
      }

      this.applicationIcon = icon;

      if (this.applicationIcon != null)
      {
        try
        {
          // Copies the native icon into a WPF bitmap so the image no longer depends on the handle
          // once it is created.
          this.AppIcon = Imaging.CreateBitmapSourceFromHIcon(this.applicationIcon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        catch (System.Runtime.InteropServices.COMException comException)
        {
          logger.Info("Unable to set icon: {0}", comException.Message);
          // A failed conversion leaves no image rather than a stale one; the icon handle is still
          // kept and destroyed later.
          this.AppIcon = null;
        }
      }
      else
      {
        // Passing null clears the image, including the fixed desktop-window image set in the
        // constructor.
        this.AppIcon = null;
      }
    }

    /// <summary>Gets or sets the application icon.</summary>
    /// <value>The application icon.</value>
    public ImageSource AppIcon
    {
      get
      {
        return this.imageSource;
      }

      private set
      {
        this.imageSource = value;
        this.RaisePropertyChanged(() => this.AppIcon);
      }
    }

    /// <summary>Gets the presentation entry.</summary>
    /// <value>The presentation entry.</value>
    public PresentationEntry PresentationEntry
    {
      get
      {
        return this.presentationEntry;
      }
    }
  }
}
