namespace PeltaNo.Sky.Presentation.ViewModels
{
  using GalaSoft.MvvmLight;
  using GalaSoft.MvvmLight.CommandWpf;
  using GalaSoft.MvvmLight.Messaging;
  using PeltaNo.Sky.Domain.Services;
  using PeltaNo.Sky.Domain.ValueTypes;
  using PeltaNo.Sky.Presentation.Localization;
  using System;
  using System.IO;
  using System.Text;
  using System.Windows.Media;

  /// <summary>Diagnostic data collection view model.</summary>
  public class CoronerViewModel : ViewModelBase
  {
    /// <summary>The description.</summary>
    private string description;

    /// <summary>The diagnostic service.</summary>
    private readonly IDiagnosticService diagnosticService;

    /// <summary>The operation state.</summary>
    private OperationState state;

    /// <summary>The file name.</summary>
    private string fileName;

    /// <summary>The final result text.</summary>
    private string finalResultText;

    /// <summary>The final result text color.</summary>
    private Brush finalResultTextColor;

    /// <summary>Initializes a new instance of the <see cref="CoronerViewModel"/> class.</summary>
    /// <param name="diagnosticService">Diagnostic service.</param>
    /// <exception cref="ArgumentNullException"><paramref name="diagnosticService"/> is <see langword="null"/>.</exception>
    public CoronerViewModel(IDiagnosticService diagnosticService)
    {
      if (diagnosticService == null)
      {
        throw new ArgumentNullException("diagnosticService");
      }

      this.diagnosticService = diagnosticService;

      this.state = OperationState.NotStarted;

      // Results arrive as messages through the default messenger, and the registration keeps this
      // instance receiving them until it is unregistered.
      Messenger.Default.Register<DomainEventArgs>(this, this.DomainEvent);

      this.InitCommands();
    }

    /// <summary>Gets the start command.</summary>
    /// <value>The start command.</value>
    public RelayCommand StartCommand { get; private set; }

    /// <summary>Gets the cancel command.</summary>
    /// <value>The cancel command.</value>
    public RelayCommand CancelCommand { get; private set; }

    /// <summary>Initializes the commands.</summary>
    private void InitCommands()
    {
      this.StartCommand = new RelayCommand(this.Start, this.CanStart);
      this.CancelCommand = new RelayCommand(this.Cancel, this.CanCancel);
    }

    /// <summary>Starts this instance.</summary>
    private void Start()
    {
      // Setting the state first disables Start and enables Cancel before the service call, so a
      // second click cannot start another run.
      this.State = OperationState.InProgress;

      string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
      // The name is built from the app name and the time in seconds, for example
      // "App-20240101120000", with no extension; two starts within one second would produce the
      // same name.
      this.fileName = Path.Combine(desktopPath, string.Format("{0}-{1:yyyyMMddHHmmss}", TextResolver.AppName, DateTime.Now));

      // The selected list index is cast directly to the issue type, so the list order must match
      // the enum values.
      DiagnosticIssueType issue = (DiagnosticIssueType)this.SelectedIssueIndex;
      this.diagnosticService.StartCoroner(this.fileName, issue, this.description);
    }

    /// <summary>Determines whether this instance can start.</summary>
    /// <returns><see langword="true"/> if this instance can start; otherwise, <see langword="false"/>.</returns>
    private bool CanStart()
    {
      // Start is allowed only once per instance, because nothing returns the state to
      // NotStarted.
      return this.state == OperationState.NotStarted && !string.IsNullOrWhiteSpace(this.description);
    }

    /// <summary>Stops this instance.</summary>
    private void Cancel()
    {
      // Cancel does not change the state here; the state moves to Finished only when one of the
      // result events arrives.
      this.diagnosticService.StopCoroner();
    }

    /// <summary>Determines whether this instance can be cancelled.</summary>
    /// <returns><see langword="true"/> if this instance can be cancelled; otherwise, <see langword="false"/>.</returns>
    private bool CanCancel()
    {
      return this.state == OperationState.InProgress;
    }

    /// <summary>Called when a domain event occurs.</summary>
    /// <param name="e">Event data.</param>
    private void DomainEvent(DomainEventArgs e)
    {
      // Any of these four events ends the operation; other event types are ignored and leave the
      // state as it is.
      if (e.Type == DomainEventType.CoronerSucceeded || e.Type == DomainEventType.CoronerFailed || e.Type == DomainEventType.CoronerUploadSucceeded || e.Type == DomainEventType.CoronerUploadFailed)
      {
        StringBuilder resultText = new StringBuilder();

        // The color is reset to black first so that only the error result shows red.
        this.FinalResultTextColor = Brushes.Black;

        if (e.Type == DomainEventType.CoronerSucceeded)
        {
          resultText.AppendLine(TextResolver.Get("SaveDiagnosticDataOnYourDesktopInFile"));
          resultText.AppendLine();
          resultText.AppendLine(Path.GetFileName(this.fileName));
        }
        else if (e.Type == DomainEventType.CoronerFailed)
        {
          this.FinalResultTextColor = Brushes.Red;
          resultText.Append(TextResolver.Get("Error"));
        }
        else if (e.Type == DomainEventType.CoronerUploadSucceeded)
        {
          resultText.AppendLine(TextResolver.Get("RecordIncidentId"));
          resultText.AppendLine();
          // The incident id is taken from the event data and inserted by the localized format.
          resultText.Append(TextResolver.Get("IncidentId", e.Data));
          resultText.AppendLine();
          resultText.AppendLine();
          resultText.AppendLine(TextResolver.Get("SaveDiagnosticDataOnYourDesktopInFile"));
          resultText.AppendLine();
          resultText.AppendLine(Path.GetFileName(this.fileName));
        }
        else if (e.Type == DomainEventType.CoronerUploadFailed)
        {
          resultText.AppendLine(TextResolver.Get("FailedToUploadDiagnosticData"));
          resultText.AppendLine();
          resultText.AppendLine(TextResolver.Get("SaveDiagnosticDataOnYourDesktopInFile"));
          resultText.AppendLine();
          resultText.AppendLine(Path.GetFileName(this.fileName));
        }

        this.FinalResultText = resultText.ToString();
        // The text is set before the state changes so that the finished panel already has its
        // content when it becomes visible.
        this.State = OperationState.Finished;
      }
    }

    /// <summary>Gets a value indicating whether this instance is not started.</summary>
    /// <value><see langword="true"/> if this instance is not started; otherwise, <see langword="false"/>.</value>
    public bool NotStarted
    {
      get
      {
        return this.state == OperationState.NotStarted;
      }
    }

    /// <summary>Gets a value indicating whether this instance is in progress.</summary>
    /// <value><see langword="true"/> if this instance is in progress; otherwise, <see langword="false"/>.</value>
    public bool InProgress
    {
      get
      {
        return this.state == OperationState.InProgress;
      }
    }

    /// <summary>Gets a value indicating whether this instance is finished.</summary>
    /// <value><see langword="true"/> if this instance is finished; otherwise, <see langword="false"/>.</value>
    public bool Finished
    {
      get
      {
        return this.state == OperationState.Finished;
      }
    }

    /// <summary>Gets the final result text.</summary>
    /// <value>The final result text.</value>
    public string FinalResultText
    {
      get
      {
        return this.finalResultText;
      }

      private set
      {
        if (this.finalResultText == value)
        {
          return;
        }

        this.finalResultText = value;
        this.RaisePropertyChanged(() => this.FinalResultText);
      }
    }

    /// <summary>Gets the final result text color.</summary>
    /// <value>The final result text color.</value>
    public Brush FinalResultTextColor
    {
      get
      {
        return this.finalResultTextColor;
      }

      private set
      {
        if (this.finalResultTextColor == value)
        {
          return;
        }

        this.finalResultTextColor = value;
        this.RaisePropertyChanged(() => this.FinalResultTextColor);
      }
    }

    /// <summary>Gets or sets the index of the selected issue.</summary>
    /// <value>The index of the selected issue.</value>
    public int SelectedIssueIndex { get; set; }

    /// <summary>Gets or sets the description.</summary>
    /// <value>The description.</value>
    public string Description
    {
      get
      {
        return this.description;
      }

      set
      {
        if (this.description == value)
        {
          return;
        }

        this.description = value;
        this.RaisePropertyChanged(() => this.Description);
        // An empty or whitespace description disables Start, so the button must be re-evaluated on
        // each edit.
        this.StartCommand.RaiseCanExecuteChanged();
      }
    }

    /// <summary>Sets the state.</summary>
    /// <value>The state.</value>
    private OperationState State
    {
      set
      {
        if (this.state == value)
        {
          return;
        }

        this.state = value;
        // The three state flags are notified together so exactly one panel shows at a time.
        this.RaisePropertyChanged(() => this.NotStarted);
        this.RaisePropertyChanged(() => this.InProgress);
        this.RaisePropertyChanged(() => this.Finished);
        this.StartCommand.RaiseCanExecuteChanged();
        this.CancelCommand.RaiseCanExecuteChanged();
      }
    }

    /// <summary>Values that represent OperationState.</summary>
    private enum OperationState
    {
      /// <summary>Hasn't been started.</summary>
      NotStarted,

      /// <summary>In progress.</summary>
      InProgress,

      /// <summary>Finished.</summary>
      Finished
    }
  }
}
