namespace PeltaNo.Sky.Presentation.ViewModels
{
  using GalaSoft.MvvmLight;
  using GalaSoft.MvvmLight.CommandWpf;
  using GalaSoft.MvvmLight.Messaging;
  using PeltaNo.Sky.Domain.Entities;
  using PeltaNo.Sky.Domain.Services;
  using PeltaNo.Sky.Domain.ValueTypes;
  using PeltaNo.Sky.Presentation.Localization;
  using System;
  using System.Linq;

  /// <summary>Contact details view model.</summary>
  public class ContactDetailsViewModel : ViewModelBase
  {
    /// <summary>The contact.</summary>
    private readonly Contact contact;

    /// <summary>The repository.</summary>
    private readonly ICallableRepository repository;

    /// <summary>The login.</summary>
    private readonly ILogin login;

    /// <summary>Identifier for the contact.</summary>
    private readonly string contactId;

    /// <summary>The name.</summary>
    private string name;

    /// <summary>The dial string.</summary>
    private string dialString;

    /// <summary>Text describing the validation.</summary>
    private string validationText;

    /// <summary>Initializes a new instance of the <see cref="ContactDetailsViewModel"/> class.</summary>
    /// <param name="contact">The contact.</param>
    /// <param name="repository">The repository.</param>
    /// <param name="login">The login.</param>
    /// <exception cref="ArgumentNullException"><paramref name="contact"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="repository"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="login"/> is <see langword="null"/>.</exception>
    public ContactDetailsViewModel(Contact contact, ICallableRepository repository, ILogin login)
    {
      if (contact == null)
      {
        throw new ArgumentNullException("contact");
      }

      if (repository == null)
      {
        throw new ArgumentNullException("repository");
      }

      if (login == null)
      {
        throw new ArgumentNullException("login");
      }

      this.contact = contact;
      this.repository = repository;
      this.login = login;

      // For an existing contact the edit fields start with its current values; the contact itself
      // is changed only through the repository on save.
      this.contactId = contact.CallableId;
      this.name = contact.Name;
      this.dialString = contact.SipId;

      Messenger.Default.Register<DomainEventArgs>(this, this.DomainEvent);

      this.InitCommands();
    }

    /// <summary>Initializes a new instance of the <see cref="ContactDetailsViewModel"/> class.</summary>
    /// <param name="repository">The repository.</param>
    /// <param name="login">The login.</param>
    /// <exception cref="ArgumentNullException"><paramref name="repository"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="login"/> is <see langword="null"/>.</exception>
    public ContactDetailsViewModel(ICallableRepository repository, ILogin login)
    {
      if (repository == null)
      {
        throw new ArgumentNullException("repository");
      }

      if (login == null)
      {
        throw new ArgumentNullException("login");
      }

      this.repository = repository;
      this.login = login;

      // The parameterless-contact form is for creating a new contact; contact stays null, and Save
      // and Validate branch on that.
      Messenger.Default.Register<DomainEventArgs>(this, this.DomainEvent);

      this.InitCommands();
    }

    /// <summary>Gets the save command.</summary>
    /// <value>The save command.</value>
    public RelayCommand SaveCommand { get; private set; }

    /// <summary>Initializes the commands.</summary>
    private void InitCommands()
    {
      this.SaveCommand = new RelayCommand(this.Save, this.CanSave);
    }

    /// <summary>Saves this instance.</summary>
    private void Save()
    {
      if (this.contact == null)
      {
        // The instance is not tied to the created contact, so a second save would try to create it
        // again.
        this.repository.CreateContact(this.name, this.dialString);
      }
      else
      {
        this.repository.SaveContact(this.contact, this.name, this.dialString);
      }
    }

    /// <summary>Determines whether this instance can save.</summary>
    /// <returns><see langword="true"/> if this instance can save; otherwise, <see langword="false"/>.</returns>
    private bool CanSave()
    {
      // Saving requires both fields and no validation message, including an error reported by the
      // repository.
      return !string.IsNullOrWhiteSpace(this.name) && !string.IsNullOrWhiteSpace(this.dialString) && this.validationText == null;
    }

    /// <summary>Called when a <see cref="DomainEvent"/> occurs.</summary>
    /// <param name="e">Event data.</param>
    private void DomainEvent(DomainEventArgs e)
    {
      if (e.Type == DomainEventType.SaveContactFailed)
      {
        // A repository error is shown through the same text that blocks saving, and it stays until
        // the next edit runs Validate.
        this.ValidationText = e.Data.ToString();
      }
    }

    /// <summary>Gets or sets the name.</summary>
    /// <value>The name.</value>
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

        // Validation runs before notifying the command so CanSave sees the new message.
        this.Validate();
        this.SaveCommand.RaiseCanExecuteChanged();
      }
    }

    /// <summary>Gets or sets the dial string.</summary>
    /// <value>The dial string.</value>
    public string DialString
    {
      get
      {
        return this.dialString;
      }

      set
      {
        if (this.dialString == value)
        {
          return;
        }

        this.dialString = value;
        this.RaisePropertyChanged(() => this.DialString);

        this.Validate();
        this.SaveCommand.RaiseCanExecuteChanged();
      }
    }

    /// <summary>Validates this instance.</summary>
    private void Validate()
    {
      string newValidationText = null;

      // The lock on the repository's SyncRoot keeps the contact list from changing while it is
      // enumerated.
      lock (this.repository.SyncRoot)
      {
        if (!string.IsNullOrEmpty(this.name))
        {
          // The comparison ignores case, so a contact cannot reuse the current user's own name in
          // any letter case.
          if (string.Compare(this.login.CurrentUser.Name, this.name, true) == 0)
          {
            newValidationText = TextResolver.Get("ContactNameExists");
          }
          else if (this.contact == null)
          {
            // When creating a contact, any existing name matches; when editing, the contact being
            // edited is excluded so keeping its own name is allowed.
            if (this.repository.GetContacts().Any(x => string.Compare(x.Name, this.name, true) == 0))
            {
              newValidationText = TextResolver.Get("ContactNameExists");
            }
          }
          else if (this.repository.GetContacts().Any(x => x != this.contact && string.Compare(x.Name, this.name, true) == 0))
          {
            newValidationText = TextResolver.Get("ContactNameExists");
          }
        }

        // The address is checked only if the name passed, so at most one message shows and the
        // name message takes priority.
        if (newValidationText == null && !string.IsNullOrEmpty(this.dialString))
        {
          if (this.login.CurrentUser.SipId != null && string.Compare(this.login.CurrentUser.SipId, this.dialString, StringComparison.OrdinalIgnoreCase) == 0)
          {
            newValidationText = TextResolver.Get("DialStringExists");
          }
          else if (this.contact == null)
          {
            // The dial string is compared with both the SIP id and the email of each contact,
            // without regard to case.
            if (this.repository.GetContacts().Any(x => string.Compare(x.SipId, this.dialString, StringComparison.OrdinalIgnoreCase) == 0
                                                                     || string.Compare(x.Email, this.dialString, StringComparison.OrdinalIgnoreCase) == 0))
            {
              newValidationText = TextResolver.Get("DialStringExists");
            }
          }
          else if (this.repository.GetContacts().Any(x => x != this.contact && (string.Compare(x.SipId, this.dialString, StringComparison.OrdinalIgnoreCase) == 0
                                                                      || string.Compare(x.Email, this.dialString, StringComparison.OrdinalIgnoreCase) == 0)))
          {
            newValidationText = TextResolver.Get("DialStringExists");
          }
        }
      }

      // Assigned outside the lock; a null value clears any earlier message, including one reported
      // by the repository.
      this.ValidationText = newValidationText;
    }

    /// <summary>Gets or sets the validation text.</summary>
    /// <value>The validation text.</value>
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

    /// <summary>Gets the identifier for the callable.</summary>
    /// <value>The identifier for the callable.</value>
    public string CallableId
    {
      get
      {
        // A new contact has no id until the repository has created it.
        if (this.contact == null)
        {
          return null;
        }

        return this.contact.CallableId;
      }
    }

    /// <summary>Gets the contact.</summary>
    /// <value>The contact.</value>
    public Contact Contact
    {
      get
      {
        return this.contact;
      }
    }
  }
}
