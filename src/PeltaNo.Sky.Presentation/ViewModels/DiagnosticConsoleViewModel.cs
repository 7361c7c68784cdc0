namespace PeltaNo.Sky.Presentation.ViewModels
{
  using GalaSoft.MvvmLight;
  using GalaSoft.MvvmLight.CommandWpf;
  using PeltaNo.Sky.Domain.Services;
  using PeltaNo.Sky.Domain.ValueTypes;
  using PeltaNo.Sky.Presentation.Localization;
  using System;
  using System.Globalization;

  /// <summary>
  ///   This class contains properties that the DiagnosticConsoleView can data bind to.
  /// </summary>
  public class DiagnosticConsoleViewModel : ViewModelBase
  {
    /// <summary>Diagnostic service.</summary>
    private readonly IDiagnosticService diagnosticService;

    /// <summary>The call manager.</summary>
    private readonly ICallManager callManager;

    /// <summary>Domain event manager.</summary>
    private readonly IDomainEventManager domainEventManager;

    /// <summary>Initializes a new instance of the <see cref="DiagnosticConsoleViewModel"/> class.</summary>
    /// <param name="diagnosticService">Diagnostic service.</param>
    /// <param name="callManager">The call manager.</param>
    /// <param name="domainEventManager">Domain event manager.</param>
    /// <exception cref="ArgumentNullException"><paramref name="diagnosticService"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="callManager"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="domainEventManager"/> is <see langword="null"/>.</exception>
    public DiagnosticConsoleViewModel(IDiagnosticService diagnosticService, ICallManager callManager, IDomainEventManager domainEventManager)
    {
      if (diagnosticService == null)
      {
        throw new ArgumentNullException("diagnosticService");
      }

      if (callManager == null)
      {
        throw new ArgumentNullException("callManager");
      }

      if (domainEventManager == null)
      {
        throw new ArgumentNullException("domainEventManager");
      }

      this.diagnosticService = diagnosticService;
      this.callManager = callManager;
      this.domainEventManager = domainEventManager;

      this.Initialize();
    }

    /// <summary>Gets the send diagnostic command.</summary>
    /// <value>The send diagnostic command.</value>
    public RelayCommand<DiagnosticCommand> SendDiagnosticCommand { get; private set; }

    /// <summary>Gets the execute text command.</summary>
    /// <value>The execute text command.</value>
    public RelayCommand ExecuteTextCommand { get; private set; }

    /// <summary>Gets a value indicating whether a call is active.</summary>
    /// <value><see langword="true"/> if a call is active, <see langword="false"/> otherwise.</value>
    public bool InCall
    {
      get
      {
        return this.callManager.InCall;
      }
    }

    /// <summary>Gets or sets the command text.</summary>
    /// <value>The command text.</value>
    public string CommandText { get; set; }

    /// <summary>Gets the command log.</summary>
    /// <value>The command log.</value>
    public string CommandLog { get; private set; }

    /// <summary>Initializes the view model.</summary>
    private void Initialize()
    {
      // Subscribing here means the console stays referenced by the event manager for as long as
      // that manager lives, since nothing unsubscribes it.
      this.domainEventManager.EventPublished += this.DomainEventReceived;

      this.ExecuteTextCommand = new RelayCommand(this.ExecuteText);
      // Only the predefined commands are gated on being in a call; free text can be sent at any
      // time.
      this.SendDiagnosticCommand = new RelayCommand<DiagnosticCommand>(this.SendCommand, this.CanSendCommand);
    }

    /// <summary>Callback for receiving domain events.</summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">Domain event data.</param>
    private void DomainEventReceived(object sender, DomainEventArgs e)
    {
      // The send command's availability follows callManager.InCall, so the buttons are
      // re-evaluated after a login event.
      if (e.Type == DomainEventType.Connected || e.Type == DomainEventType.Disconnected)
      {
        // Without this, WPF keeps the enabled state it computed earlier until it next requeries on
        // its own.
        this.SendDiagnosticCommand.RaiseCanExecuteChanged();
      }
    }

    /// <summary>Executes the text.</summary>
    private void ExecuteText()
    {
      // CommandText is passed as typed, so it may be null or empty if nothing has been entered.
      this.diagnosticService.SendDiagnosticTextCommand(this.CommandText);
      this.LogCommand(this.CommandText);

      // Clearing the box needs an explicit notification because CommandText is an auto-property
      // that raises nothing itself.
      this.CommandText = string.Empty;
      this.RaisePropertyChanged(() => this.CommandText);
    }

    /// <summary>Determines whether the specified command can be executed.</summary>
    /// <param name="command">Command which should be checked.</param>
    /// <returns><See langword="true"/> if the command can be executed, <see langword="false"/> otherwise.</returns>
    private bool CanSendCommand(DiagnosticCommand command)
    {
      return this.callManager.InCall;
    }

    /// <summary>Sends the command.</summary>
    /// <param name="command">Command which should be sent.</param>
    private void SendCommand(DiagnosticCommand command)
    {
      this.diagnosticService.SendDiagnosticCommand(command);
      // The log shows the localized name of the enum value rather than its identifier.
      this.LogCommand(TextResolver.Get(command.ToString()));
    }

    /// <summary>Logs the command.</summary>
    /// <param name="commandName">Name of the command.</param>
    private void LogCommand(string commandName)
    {
      // The log only grows; each entry is one line such as "14:05:09 Restart" followed by a
      // newline.
      this.CommandLog += string.Format(CultureInfo.CurrentCulture, "{0:HH:mm:ss} {1}{2}", DateTime.Now, commandName, Environment.NewLine);
      this.RaisePropertyChanged(() => this.CommandLog);
    }
  }
}
