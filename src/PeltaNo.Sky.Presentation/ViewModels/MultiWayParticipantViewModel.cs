namespace PeltaNo.Sky.Presentation.ViewModels
{
  using GalaSoft.MvvmLight;
  using PeltaNo.Sky.Domain.Entities;
  using System;
  using System.Windows.Media;

  /// <summary>Multi-way call participant view model.</summary>
  public class MultiWayParticipantViewModel : ViewModelBase
  {
    /// <summary>Initializes a new instance of the <see cref="MultiWayParticipantViewModel"/> class.</summary>
    /// <param name="participant">The participant.</param>
    /// <param name="image">The image.</param>
    /// <exception cref="ArgumentNullException"><paramref name="participant"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="image"/> is <see langword="null"/>.</exception>
    public MultiWayParticipantViewModel(Participant participant, ImageSource image)
    {
      // Both values are required because Name and Image read them without null checks.
      if (participant == null)
      {
        throw new ArgumentNullException("participant");
      }

      if (image == null)
      {
        throw new ArgumentNullException("image");
      }

      this.participant = participant;
      this.image = image;
    }

    /// <summary>Gets the name.</summary>
    /// <value>The name.</value>
    public string Name
    {
      get
      {
        // The name is read from the participant on every get, but no change notification is raised
        // if the participant's name changes.
        return this.participant.DisplayName;
      }
    }

    /// <summary>Gets the image.</summary>
    /// <value>The image.</value>
    public ImageSource Image
    {
      get
      {
        return this.image;
      }
    }

    /// <summary>Gets the participant.</summary>
    /// <value>The participant.</value>
    public Participant Participant
    {
      get
      {
        return this.participant;
      }
    }

    /// <summary>The participant.</summary>
    private readonly Participant participant;

    /// <summary>The image.</summary>
    private readonly ImageSource image;
  }
}
