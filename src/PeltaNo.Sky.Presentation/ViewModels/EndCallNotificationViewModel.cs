namespace PeltaNo.Sky.Presentation.ViewModels
{
  using GalaSoft.MvvmLight;
  using GalaSoft.MvvmLight.CommandWpf;
  using GalaSoft.MvvmLight.Messaging;
  using PeltaNo.Sky.Domain.Services;
  using System;

  /// <summary>
  ///   This class contains properties that the EndCallNotificationView can data bind to.
  /// </summary>
  public class EndCallNotificationViewModel : ViewModelBase
  {
    /// <summary>The diagnostic service.</summary>
    private readonly IDiagnosticService diagnosticService;

    /// <summary>The call manager.</summary>
    private readonly ICallManager callManager;

    /// <summary>The rating value.</summary>
    private double ratingValue;

    /// <summary>The rating visible.</summary>
    private readonly bool ratingVisible;

    /// <summary>The comment visible.</summary>
    private bool commentVisible;

    /// <summary>The comment.</summary>
    private string comment;

    /// <summary>The currently submitting.</summary>
    private bool submitting;

    /// <summary>Initializes a new instance of the <see cref="EndCallNotificationViewModel"/> class.</summary>
    /// <param name="callManager">The call manager.</param>
    /// <param name="diagnosticService">The diagnostic service.</param>
    /// <exception cref="ArgumentNullException"><paramref name="callManager"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="diagnosticService"/> is <see langword="null"/>.</exception>
    public EndCallNotificationViewModel(ICallManager callManager, IDiagnosticService diagnosticService)
    {
      if (callManager == null)
      {
        throw new ArgumentNullException("callManager");
      }

      if (diagnosticService == null)
      {
        throw new ArgumentNullException("diagnosticService");
      }

      this.diagnosticService = diagnosticService;

      this.callManager = callManager;
      // Read once at construction, so a later change to the feedback setting does not affect an
      // open notification.
      this.ratingVisible = diagnosticService.CallFeedbackEnabled;

      this.InitCommands();
    }

    /// <summary>Gets the close command.</summary>
    /// <value>The close command.</value>
    public RelayCommand CloseCommand { get; private set; }

    /// <summary>Initializes the commands.</summary>
    private void InitCommands()
    {
      this.CloseCommand = new RelayCommand(this.Close);
    }

    /// <summary>Closes this instance.</summary>
    private void Close()
    {
      // Guards against a second click sending the feedback twice; once set, the flag is never
      // cleared, so this instance only closes once.
      if (this.submitting)
      {
        return;
      }

      this.submitting = true;

      // A rating of zero means the user gave none, so nothing is sent and any comment is dropped.
      if (this.ratingValue > 0)
      {
        // RatingValue is expected as a fraction of five stars; for example 0.6 gives 3, and the
        // cast truncates, so 0.59 gives 2.
        this.diagnosticService.SendCallFeedback((int)(this.ratingValue * 5), this.comment);
      }

      // The view that owns this notification listens for this string message to close, so the text
      // must match on both sides.
      Messenger.Default.Send("CloseCallFeedback");
    }

    /// <summary>Gets the last call duration.</summary>
    /// <value>The last call duration.</value>
    public TimeSpan LastCallDuration
    {
      get
      {
        return this.callManager.LastCallDuration;
      }
    }

    /// <summary>Gets or sets the rating value.</summary>
    /// <value>The rating value.</value>
    public double RatingValue
    {
      get
      {
        return this.ratingValue;
      }

      set
      {
        if (this.ratingValue == value)
        {
          return;
        }

        this.ratingValue = value;
        this.RaisePropertyChanged(() => this.RatingValue);

        // The comment box is revealed on the first rating change and then stays visible, even if
        // the rating goes back to zero.
        this.commentVisible = true;
        this.RaisePropertyChanged(() => this.CommentVisible);
      }
    }

    /// <summary>Gets a value indicating whether [rating visible].</summary>
    /// <value><see langword="true"/> if [rating visible]; otherwise, <see langword="false"/>.</value>
    public bool RatingVisible
    {
      get
      {
        return this.ratingVisible;
      }
    }

    /// <summary>Gets a value indicating whether [comment visible].</summary>
    /// <value><see langword="true"/> if [comment visible]; otherwise, <see langword="false"/>.</value>
    public bool CommentVisible
    {
      get
      {
        return this.commentVisible;
      }
    }

    /// <summary>Gets or sets the comment.</summary>
    /// <value>The comment.</value>
    public string Comment
    {
      get
      {
        return this.comment;
      }

      set
      {
        if (this.comment == value)
        {
          return;
        }

        this.comment = value;
        this.RaisePropertyChanged(() => this.Comment);
      }
    }
  }
}
