namespace PeltaNo.Sky.Presentation.ViewModels
{
  using GalaSoft.MvvmLight;
  using GalaSoft.MvvmLight.CommandWpf;
  using GalaSoft.MvvmLight.Messaging;
  using PeltaNo.Sky.Domain.Entities;
  using PeltaNo.Sky.Domain.Services;
  using PeltaNo.Sky.Domain.ValueTypes;
  using System;
  using System.Collections.ObjectModel;
  using System.Linq;

  /// <summary>Meeting details view model: the form that creates or edits a meeting.</summary>
  public class MeetingDetailsViewModel : ViewModelBase
  {
    /// <summary>The meeting; null when a new meeting is created.</summary>
    private readonly Meeting meeting;

    /// <summary>The current user.</summary>
    private readonly UserProperties currentUser;

    /// <summary>The repository.</summary>
    private readonly ICallableRepository repository;

    /// <summary>The name.</summary>
    private string name;

    /// <summary>The description.</summary>
    private string description;

    /// <summary>The passcode.</summary>
    private string passcode;

    /// <summary>Identifier of the lecturer contact.</summary>
    private string lecturerId;

    /// <summary>Identifier of the moderator contact.</summary>
    private string moderatorId;

    /// <summary>Text describing the validation.</summary>
    private string validationText;

    /// <summary>Initializes a new instance of the <see cref="MeetingDetailsViewModel"/> class for an existing meeting.</summary>
    /// <param name="meeting">The meeting.</param>
    /// <param name="currentUser">The current user.</param>
    /// <param name="repository">The repository.</param>
    public MeetingDetailsViewModel(Meeting meeting, UserProperties currentUser, ICallableRepository repository)
      : this(currentUser, repository)
    {
      if (meeting == null)
      {
        throw new ArgumentNullException("meeting");
      }

      // The passcode itself is not known to the client, so it starts empty.
      this.meeting = meeting;
      this.name = meeting.Name;
      this.description = meeting.Description;
      this.lecturerId = meeting.LecturerId;
      this.moderatorId = meeting.ModeratorId;
    }

    /// <summary>Initializes a new instance of the <see cref="MeetingDetailsViewModel"/> class for a new meeting.</summary>
    /// <param name="currentUser">The current user.</param>
    /// <param name="repository">The repository.</param>
    public MeetingDetailsViewModel(UserProperties currentUser, ICallableRepository repository)
    {
      if (currentUser == null)
      {
        throw new ArgumentNullException("currentUser");
      }

      if (repository == null)
      {
        throw new ArgumentNullException("repository");
      }

      this.currentUser = currentUser;
      this.repository = repository;

      Messenger.Default.Register<DomainEventArgs>(this, this.DomainEvent);

      this.SaveCommand = new RelayCommand(this.Save, this.CanSave);
    }

    /// <summary>Gets the save command.</summary>
    public RelayCommand SaveCommand { get; private set; }

    /// <summary>Saves this instance.</summary>
    private void Save()
    {
      // An empty passcode field sends no passcode.
      string pin = string.IsNullOrEmpty(this.passcode) ? null : this.passcode;
      if (this.meeting == null)
      {
        this.repository.CreateMeeting(this.name, this.description, pin, this.lecturerId, this.moderatorId);
      }
      else
      {
        this.repository.SaveMeeting(this.meeting, this.name, this.description, pin, this.lecturerId, this.moderatorId);
      }
    }

    /// <summary>Determines whether this instance can save.</summary>
    private bool CanSave()
    {
      return !string.IsNullOrWhiteSpace(this.name) && this.validationText == null;
    }

    /// <summary>Called when a domain event occurs.</summary>
    /// <param name="e">Event data.</param>
    private void DomainEvent(DomainEventArgs e)
    {
      if (e.Type == DomainEventType.SaveMeetingFailed)
      {
        // Shown until the next edit, and it blocks saving meanwhile.
        this.ValidationText = e.Data == null ? string.Empty : e.Data.ToString();
        this.SaveCommand.RaiseCanExecuteChanged();
      }
    }

    /// <summary>Gets or sets the name.</summary>
    public string Name
    {
      get
      {
        return this.name;
      }

      set
      {
        if (this.name == value)
        {
          return;
        }

        this.name = value;
        this.RaisePropertyChanged(() => this.Name);
        this.Edited();
      }
    }

    /// <summary>Gets or sets the description.</summary>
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
        this.Edited();
      }
    }

    /// <summary>Gets or sets the passcode.</summary>
    public string Passcode
    {
      get
      {
        return this.passcode;
      }

      set
      {
        if (this.passcode == value)
        {
          return;
        }

        this.passcode = value;
        this.RaisePropertyChanged(() => this.Passcode);
        this.Edited();
      }
    }

    /// <summary>Gets or sets the identifier of the lecturer contact.</summary>
    public string LecturerId
    {
      get
      {
        return this.lecturerId;
      }

      set
      {
        if (this.lecturerId == value)
        {
          return;
        }

        this.lecturerId = value;
        this.RaisePropertyChanged(() => this.LecturerId);
        this.Edited();
      }
    }

    /// <summary>Gets or sets the identifier of the moderator contact.</summary>
    public string ModeratorId
    {
      get
      {
        return this.moderatorId;
      }

      set
      {
        if (this.moderatorId == value)
        {
          return;
        }

        this.moderatorId = value;
        this.RaisePropertyChanged(() => this.ModeratorId);
        this.Edited();
      }
    }

    /// <summary>Clears a reported error after an edit and re-evaluates the save command.</summary>
    private void Edited()
    {
      this.ValidationText = null;
      this.SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Gets the validation text.</summary>
    public string ValidationText
    {
      get
      {
        return this.validationText;
      }

      private set
      {
        if (this.validationText == value)
        {
          return;
        }

        this.validationText = value;
        this.RaisePropertyChanged(() => this.ValidationText);
      }
    }

    /// <summary>Gets the contacts that can be chosen as lecturer or moderator.</summary>
    public ReadOnlyCollection<Contact> Contacts
    {
      get
      {
        // A copy taken under the repository's lock, so the list cannot change while it is shown.
        lock (this.repository.SyncRoot)
        {
          return new ReadOnlyCollection<Contact>(this.repository.GetContacts().ToList());
        }
      }
    }

    /// <summary>Gets a value indicating whether a lecturer can be chosen.</summary>
    public bool LecturerModeEnabled
    {
      get
      {
        return this.currentUser.LecturerModeEnabled;
      }
    }

    /// <summary>Gets a value indicating whether a moderator can be chosen.</summary>
    public bool ModeratorModeEnabled
    {
      get
      {
        return this.currentUser.ModeratorModeEnabled;
      }
    }

    /// <summary>Gets the identifier for the callable; null for a new meeting.</summary>
    public string CallableId
    {
      get
      {
        return this.meeting == null ? null : this.meeting.CallableId;
      }
    }

    /// <summary>Gets the meeting.</summary>
    public Meeting Meeting
    {
      get
      {
        return this.meeting;
      }
    }
  }
}
